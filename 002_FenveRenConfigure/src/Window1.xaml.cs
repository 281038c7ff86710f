/*
 * A WPF window that sets up the main program's settings file. It runs as a step-by-step wizard
 * when Admin\program_settings.xml is missing, and as a tabbed settings editor when the file
 * exists. OnInitialized picks the mode, loads or creates Global.CurrentProgramSettings and sets it
 * as the DataContext, so XAML bindings edit that one object directly. Save or Finish runs
 * FinalizeConfiguration only after the license has been validated (m_licenseValidated); it applies
 * Windows changes through shortcuts, the registry and SystemParametersInfo, then saves the file.
 * An "uninstall" argument instead reverts those changes and exits, and the microphone panel
 * records and plays back a test clip with NAudio.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;
using System.IO;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using FenveRen;
using System.Security.Cryptography;
using System.Windows.Threading;
using NAudio;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using NAudio.Wave;
using System.Windows.Media;

namespace FenveRenConfigure
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// buttonNext_Click compares the Next button's Content to these exact strings to decide
        /// what a click means, so the label doubles as the wizard's state. Changing any of these
        /// texts changes which branch runs.
        /// </summary>
        const string VALIDATE_BUTTON_TEXT = "Validate License";
        const string NON_WIZARD_BUTTON_RIGHT_TEXT = "Save Settings";
        const string NON_WIZARD_BUTTON_LEFT_TEXT = "Cancel";
        /// <summary>
        /// Compared case-sensitively and exactly against each command-line argument in
        /// OnInitialized; partial matches don't count.
        /// </summary>
        const string UNINSTALL_MODE_CMD_LINE_ARG = "uninstall";



        const string LOG_DIR = "Logs\\";
        /// <summary>
        /// Base name handed to Global.GetCurrentLogfile together with ".txt" to get the file that
        /// Log appends to.
        /// </summary>
        const string LOG_FILENAME = "configure";

        #region Win32 API and Constants

        /// <summary>
        /// Caret width applied through SPI_SETCARETWIDTH when the large-caret setting is on; the
        /// off state sets width 1.
        /// </summary>
        const int LARGE_CARET_PIXEL_WIDTH = 8;

        /// <summary>
        /// These overloads of one user32 function differ only in how the third argument is
        /// marshalled. It is a string for the wallpaper path and the cursor reload, an int for the
        /// caret width, and an IntPtr for the screensaver flag; each call site picks its overload
        /// by its argument types.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fuWinIni);  // wallpaper 

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SystemParametersInfo(int uiAction, int uiParam, uint pvParam, int fuWinIni);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SystemParametersInfo(int uAction, bool uParam, int lpvParam, int fuWinIni);


        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool SystemParametersInfo(int uAction, int uParam, int lpvParam,  int fuWinIni);  // caret width 

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(
           uint uiAction,
           uint uiParam,
           IntPtr pvParam,
           uint fWinIni);  // screensaver


        /// <summary>
        /// Action codes and fWinIni flags of the Win32 SystemParametersInfo API. SPIF_UPDATEINIFILE
        /// writes the change to the user profile so it survives logoff, and SPIF_SENDWININICHANGE
        /// broadcasts it so running programs pick it up at once.
        /// </summary>
        const int SPI_SETSCREENSAVEACTIVE = 17;
        const int SPI_SETDESKWALLPAPER = 0x0014;
        const int SPI_SETCARETWIDTH = 0x2007;
        const int SPI_SETCURSORS = 0x0057;
        const int SPIF_SENDWININICHANGE = 0x0002;
        const int SPIF_UPDATEINIFILE = 1;


        #endregion

        #region Variables

        /// <summary>
        /// After OnInitialized this is the same object as Global.CurrentProgramSettings, and it
        /// becomes the DataContext. Bound controls therefore write straight into the settings that
        /// Save later writes.
        /// </summary>
        static ProgramSettings m_programSettings;

        /// <summary>
        /// Wizard panels in display order, with m_currentPanel as the index of the shown one. It is
        /// only built in wizard mode. In settings mode the button labels send clicks to other
        /// branches and m_currentPanel stays 0, so the list is never indexed there.
        /// </summary>
        private List<Grid> m_wizardPanelList;
        private int m_currentPanel = 0;

        /// <summary>
        /// True after a successful validation, or from the start when an existing settings file was
        /// loaded. Any edit to the serial or password box sets it back to false. Save, Finish and
        /// OnClosed all read it.
        /// </summary>
        private bool m_licenseValidated = false;

        /// <summary>
        /// Set when no settings file existed at startup. It makes validation save the file early,
        /// and it makes OnClosed delete that file if the window closes while still unvalidated.
        /// </summary>
        private bool m_wizardModeBecauseFirstTimeConfiguratorRun = false;

        /// <summary>
        /// Set by any key press in the password box and cleared when validation uses it. It tells
        /// buttonValidate_Click whether the box holds a newly typed plaintext password or the
        /// masked display of the stored one.
        /// </summary>
        private bool m_userChangedPasswordTextbox = false;

        /// <summary>
        /// Timestamps around a test recording; their difference is only written to the console.
        /// </summary>
        private DateTime m_startTimePoint = new DateTime();
        private DateTime m_stopTimePoint = new DateTime();

        /// <summary>
        /// Make the record and playback buttons behave as start/stop toggles; each click flips the
        /// matching flag.
        /// </summary>
        bool m_recordingSound = false;
        bool m_playingBackSound = false;
        SoundRecorder m_soundRecorder;

        /// <summary>
        /// The SoundPlayer plays the built-in test tone, and off Vista it also plays back the
        /// recorded WAV. On Vista the MediaPlayer plays the MP3 made from that WAV.
        /// </summary>
        private System.Media.SoundPlayer m_soundPlayer;
        private System.Windows.Media.MediaPlayer m_mediaSoundPlayer;  
        /// <summary>
        /// Windows Forms timer whose Tick ends playback after an estimated length; a manual stop
        /// calls the same tick handler.
        /// </summary>
        private Timer m_playbackTimer;

        

        #endregion


        /// <summary>
        /// Builds the XAML controls, then hooks two events: ContentRendered brings the window
        /// forward once it is drawn, and GotFocus on the password box clears the masked display.
        /// </summary>
        public Window1()
        {
          

            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowState = WindowState.Normal;

            ContentRendered += new EventHandler(Window1_ContentRendered);

            textBoxKey.GotFocus += new RoutedEventHandler(textBoxKey_GotFocus);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
          
             
           // Runs before the first Log call; if a log write still fails, Log ignores the error.
           Install.CreateAllProgramDirectories();

            Log("");
            Log("---------------------");
            Log("Configurator Started");


           
            


            // Exits before any settings or registry values are touched if another copy of this
            // configurator is running.
            AbortIfAnotherInstanceAlreadyRunning();



            //Establish we're in uninstall mode from command line
            Log("Processing command line arguments...");
            // GetCommandLineArgs includes the executable path as element 0, so the loop checks
            // that too; only an argument exactly equal to "uninstall" counts.
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == UNINSTALL_MODE_CMD_LINE_ARG)
                {
                    // In uninstall mode with no settings file, nothing is recorded as turned on,
                    // so only the program processes are stopped before exit. With a settings file,
                    // Uninstall runs later, after the file is loaded, because it reads which
                    // options were enabled.
                    if (!File.Exists("Admin\\program_settings.xml"))
                    {
                        Log("Shutting down: Uninstall mode but ProgramSettings doesn't exist, so nothing to do.");
                        KillProgramProcesses();
                        Environment.Exit(0);
                    }
                }

            }

            Log("Custimizing pictures in config for each OS");
            // Shows either the Vista or the XP set of instruction images, depending on
            // Global.RunningOnVista.
            CustomizePicturesForEachOS();

            //We always start at the welcome panel
            welcomeTab.Visibility = Visibility.Hidden;
            // Prev is hidden because the first panel has nothing before it; buttonPrev_Click hides
            // it again whenever index 0 is reached.
            buttonPrev.Visibility = Visibility.Hidden;
            buttonNext.Visibility = Visibility.Visible;

            // On Vista this writes Internet Explorer feature-control registry values for the
            // current user; on other systems it only logs.
            EnableActiveContentToBeLoadedFromLocal();

            // The audio device list is filled when the microphone panel becomes visible, not at
            // startup.
            microphoneTab.IsVisibleChanged += new DependencyPropertyChangedEventHandler(microphoneTab_IsVisibleChanged);
            // when they click on the microphone tab - use the PopulateAudioDevicesCombobox

          




            //Case 1: no ProgramSettings.xml exists: It's an unregistered copy, show the wizard
            //Case 2: ProgramSettings.xml exists: It's a registered copy and show the standard config panel (non-wizard)
            if (!File.Exists("Admin\\program_settings.xml")) 
            {
                // First run. Global.MakeSettings creates a fresh settings object, and Initialize
                // fills it with blank values and the "home" type, so bindings have something to
                // attach to before any license is known. buttonValidate_Click calls Initialize
                // again with the real serial and type.
                Log("No ProgramSetting.xml exists. Gotta make a bare new programsettings to bind to our controls");
                m_wizardModeBecauseFirstTimeConfiguratorRun = true;

                Global.MakeSettings();
                Log("MakeSettings successful...");

                // Make up a dummy like it's a trial
                Global.CurrentProgramSettings.Initialize("",1,"", "", "home");
                Log("ProgramSettings.Initialize successful...");

                m_programSettings = Global.CurrentProgramSettings;

                welcomeTab.Visibility = Visibility.Visible;

                // Next and Prev walk this list in this order. Reaching the last entry turns Next
                // into Finish, and reaching validateLicenseTab while unvalidated turns it into the
                // Validate button. With the 14 panels listed, Finish appears at index 13.
                m_wizardPanelList = new List<Grid>();
                m_wizardPanelList.Add(welcomeTab);
                m_wizardPanelList.Add(validateLicenseTab);
                m_wizardPanelList.Add(StartupTab);
                m_wizardPanelList.Add(ShutdownTab);
                m_wizardPanelList.Add(tabMicrophoneWarning);
               m_wizardPanelList.Add(microphoneTab);
                m_wizardPanelList.Add(tabMisc);
                m_wizardPanelList.Add(tabWallpaper);
                m_wizardPanelList.Add(tabEnableAutomaticLogin);
                m_wizardPanelList.Add(tabDisablePowerSettings);
                m_wizardPanelList.Add(tabDisableScreenSaver);
                m_wizardPanelList.Add(tabSlowdownKeyboard);
                    m_wizardPanelList.Add(tabUsageStatisticsAsk);
                m_wizardPanelList.Add(tabStartFenveRenAfterConfigure);





            } else // The ProgramSettings.xml exists
            {
                // Don't show the wizard if the file already exists, go right to the config part
                Log("ProgramSettings.xml file already exists, so bypass Wizard mode and load directly.");
                

                // Load the file and fill up the screen values so they're ready to modifiy
                try
                {
                    // Any failure while opening or deserializing shows a message and exits with
                    // code 0, so the editor never runs with partly loaded settings.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ProgramSettings)); 
                   System.IO.FileStream filestream = new System.IO.FileStream("Admin\\program_settings.xml", System.IO.FileMode.Open);
                    Global.CurrentProgramSettings = (ProgramSettings)xmlSerializer.Deserialize(filestream);
                    filestream.Close();

                    Log("Loaded ProgramSettings file successfuly!");
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Error loading ProgramSettings - please contact FenveRen.\n\n" + ex.Message);
                    Log("Error deserializing programsettings!");
                    Environment.Exit(0);
                }

                m_programSettings = Global.CurrentProgramSettings;
                // An existing file means a license was validated on an earlier run, so Save works
                // without validating again. The TextChanged handlers are attached only after the
                // boxes below are pre-filled, so filling them does not clear this flag.
                m_licenseValidated = true;

                // Pre-fill in the values that are already set
                textBoxSerialNumber.Text = Global.CurrentProgramSettings.LicenseSerialNumber;
                // The box shows the decrypted password with its first half replaced by asterisks.
                // FilterPassword and textBoxKey_GotFocus recognise this masked form by the '*'
                // character.
                textBoxKey.Text = DisplayPassword(Global.CurrentProgramSettings.AdminEmailPasswordEncrypted); // fancy scramble it up


                //Uninstall mode from command line
           
                for (int i = 0; i < args.Length; i++)
                {
                    // Uninstall reads the settings just loaded to decide what to revert, then the
                    // process exits with code 0 before any window setup.
                    if (args[i] == UNINSTALL_MODE_CMD_LINE_ARG)
                    {
                        Uninstall();
                        Log("Command line was uninstall");
                        Environment.Exit(0);
                    }

                }


                // In settings mode Next and Prev become Save and Cancel; buttonNext_Click and
                // buttonPrev_Click branch on these exact labels.
                buttonNext.Content = NON_WIZARD_BUTTON_RIGHT_TEXT;
                buttonPrev.Content = NON_WIZARD_BUTTON_LEFT_TEXT;

                buttonPrev.Visibility = Visibility.Visible;
                buttonValidateNotInWizard.Visibility = Visibility.Visible;

                // Populate the values in the validate tab
                tabControl1.Visibility = Visibility.Visible;

                // A WPF element can have only one logical parent, so each panel is removed from
                // mainGrid before it becomes a TabItem's Content. The same Grid objects are moved,
                // so both modes share one set of controls and bindings.
                mainGrid.Children.Remove(validateLicenseTab);
                tabItemLicense.Content = validateLicenseTab;
                validateLicenseTab.Visibility = Visibility.Visible;

                // Populate the values in the startupTab
                mainGrid.Children.Remove(StartupTab);
                tabItemStartup.Content = StartupTab;
                StartupTab.Visibility = Visibility.Visible;

                // Populate the values in the ShutdownTab
                mainGrid.Children.Remove(ShutdownTab);
                tabItemShutdown.Content = ShutdownTab;
                ShutdownTab.Visibility = Visibility.Visible;

                // Populate the values in the WallpaperTab
                mainGrid.Children.Remove(tabWallpaper);
                tabItemWallpaper.Content = tabWallpaper;
                tabWallpaper.Visibility = Visibility.Visible;

                // Populate the values in the statistics tab
                mainGrid.Children.Remove(tabUsageStatisticsAsk);
                tabItemStatistics.Content = tabUsageStatisticsAsk;
                tabUsageStatisticsAsk.Visibility = Visibility.Visible;

                // Populate the values in the Misc Tab
                mainGrid.Children.Remove(tabMisc);
                tabItemMisc.Content = tabMisc;
                tabMisc.Visibility = Visibility.Visible;

                mainGrid.Children.Remove(microphoneTab);
                tabItemAudio.Content = microphoneTab;
                microphoneTab.Visibility = Visibility.Visible;


                // The radio buttons are set by code from the stored mode, not by binding, and
                // GetShutdownType reads them back when saving.
                SetShutdownTypeRadioButtons(Global.CurrentProgramSettings.ShutDownMode);

                // In settings mode FenveRen is not relaunched by default. The wizard's Finish
                // panel defaults to launching it.
                checkBoxLaunchOnExit.IsChecked = false;

                // The debug tab is hidden in settings mode.
                tabItemDebug.Visibility = Visibility.Hidden;

                Log("Done non-Wizard init path.");
            }


            // Hooked after the pre-fill above, so loading the saved serial and masked password
            // does not clear m_licenseValidated; from here on, any edit does.
            textBoxKey.TextChanged += new TextChangedEventHandler(textBoxKey_TextChanged);
            textBoxSerialNumber.TextChanged += new TextChangedEventHandler(textBoxSerialNumber_TextChanged);


            // Setup Microphone
            
            m_soundPlayer = new System.Media.SoundPlayer();
            
            // The same SoundPlayer is reused for the test tone and for WAV playback;
            // m_playbackTimer_Tick stops it.
            Log("Initialized SoundPlayer...");



            
            // Set last, once Global.CurrentProgramSettings is final in both paths, so the bindings
            // attach to the object that will be saved.
            DataContext = m_programSettings;  // Enable XAML Bindings; it will bind the XAML controls to the programsetting fields using their exact names

            Log("End of OnInitialized!");

        }


        /// <summary>
        /// Turns the password box text into the plaintext used for validation. Text containing '*'
        /// is treated as the masked display, so the stored encrypted password is decrypted and
        /// returned; any other text is returned as typed. Typed text that includes a '*' therefore
        /// also yields the stored password.
        /// </summary>
        private string FilterPassword(string s)
        {
            if (s.Contains("*"))
            {
                return Tools.Decrypt(Global.CurrentProgramSettings.AdminEmailPasswordEncrypted); // The pw field is still encrypted, just return it
            }
            else
            {
                return s; // They have chosen a new password (the pw field is in plaintext), return it
            }

        }
        /// <summary>
        /// One handler with four roles, chosen by the button's current label. "Save Settings" and
        /// "Finish" save and close, but only when validated. The Validate label runs validation in
        /// place and relabels the button. Any other label advances one wizard panel.
        /// </summary>
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            if ( (string)buttonNext.Content == NON_WIZARD_BUTTON_RIGHT_TEXT)
            {
                 if (!m_licenseValidated)
                {
                    System.Windows.MessageBox.Show("You must validate your license before you can save the settings. (click Validate on the License Tab) ");
                    return;
                }
                
                 // FinalizeConfiguration runs before Close. OnClosed then sees m_licenseValidated
                 // true and keeps the settings file.
                 FinalizeConfiguration();

                    
               
                // Just save the settings and close the form
               
                Close();

            }
            else if ((string)buttonNext.Content == VALIDATE_BUTTON_TEXT)
            {
                // Calls the validate handler directly with placeholder arguments, which the
                // handler does not read.
                buttonValidate_Click(new object(), new RoutedEventArgs());
                if (m_licenseValidated) // Was the validation a success?
                {
                    // On success the label becomes "Next", so the following click advances past
                    // the license panel instead of validating again.
                    buttonNext.Content = "Next";
                    textBlockValidateResponse.Text = "Account validated! Click NEXT to continue.";
                }
                else
                {
                    textBlockValidateResponse.Text = "Error validating account.\nVerify your Internet connection is working, and your license and registration are entered correctly and try again.";
                }
            }
            else if ((string)buttonNext.Content == "Finish")
            {
                //Note: The only way a FINISH button be visible is in wizard mode

                if (!m_licenseValidated)
                {
                    System.Windows.MessageBox.Show("You must validate your license before you can save the settings. (click Validate on the License Tab) ");
                    return;
                }


                FinalizeConfiguration();
                Close();
                
            }
            else if (m_currentPanel < m_wizardPanelList.Count - 1)
            {
                // Hides the current panel and shows the next one. For example, going from index 12
                // to 13 makes m_currentPanel equal Count - 1 (13 of 14 panels), so the label below
                // becomes "Finish".
                Grid curr = m_wizardPanelList[m_currentPanel];
                curr.Visibility = Visibility.Hidden;
                m_currentPanel++;

                curr = m_wizardPanelList[m_currentPanel];
                curr.Visibility = Visibility.Visible;

                buttonPrev.Visibility = Visibility.Visible;

                if (m_currentPanel == m_wizardPanelList.Count - 1) // time to show the finish button
                {
                    buttonNext.Content = "Finish";
                }
                else
                {
                    buttonNext.Content = "Next";
                }

                // Reaching the license panel while unvalidated replaces Next with Validate and
                // focuses the serial box, so the first click there validates rather than
                // advancing.
                if (curr.Name == "validateLicenseTab")
                {
                    if (!m_licenseValidated)
                    {
                        buttonNext.Content = VALIDATE_BUTTON_TEXT;
                        textBoxSerialNumber.Focus();
                    }
                }



            }
        }
        

        /// <summary>
        /// In settings mode the label is "Cancel": the user confirms, Yes closes without saving,
        /// and No returns. In wizard mode it steps back one panel.
        /// </summary>
        private void buttonPrev_Click(object sender, RoutedEventArgs e)
        {
            if ((string)buttonPrev.Content == NON_WIZARD_BUTTON_LEFT_TEXT)
            {
                MessageBoxResult btnResult = System.Windows.MessageBox.Show("Cancel without saving?", "Cancel Configuration", System.Windows.MessageBoxButton.YesNo);
                if (btnResult == MessageBoxResult.Yes)
                {
                    Close(); // Just close the window; do not modify the program settings further since it wasn't valid for some reason

                }
                else
                    return;
            }
            
            // After a confirmed Cancel the code still reaches this check, but in settings mode
            // m_currentPanel is 0, so nothing more runs.
            if (m_currentPanel > 0)
            {
                Grid curr = m_wizardPanelList[m_currentPanel];
                curr.Visibility = Visibility.Hidden;
                m_currentPanel--;

                curr = m_wizardPanelList[m_currentPanel];
                curr.Visibility = Visibility.Visible;

                buttonNext.Visibility = Visibility.Visible;

                if (m_currentPanel == 0)
                {
                    buttonPrev.Visibility = Visibility.Hidden;
                }

                // Stepping back always resets the label to "Next", even when it read Finish or
                // Validate; the Validate label is set again only when Next lands on the license
                // panel.
                buttonNext.Content = "Next";
            }
        }

        /// <summary>
        /// Applies every choice to Windows and to disk, then saves. Running program processes are
        /// stopped first so the files they use can be changed. Then come startup shortcuts,
        /// wallpaper, caret, screensaver copy, cursors and shutdown mode, then the settings file,
        /// and only then the optional relaunch.
        /// </summary>
        private void FinalizeConfiguration()
        {
            
            // Stop running programs so file copying and modifying can remain
            KillProgramProcesses();
            
            // Startup
            if (radioButtonAutostartYes.IsChecked.Value)
            {
                // Each Yes choice stores the flag and writes a shortcut into the current user's
                // Startup folder; each No deletes the shortcut of the same name. The names passed
                // to AddStartMenuStartupItem must match the .lnk names deleted here.
                Global.CurrentProgramSettings.StartFenveRenWhenWindowsStarts = true;
                AddStartMenuStartupItem("FenveRen", "FenveRen.exe");

               
            }
            else
            {
                Global.CurrentProgramSettings.StartFenveRenWhenWindowsStarts = false;
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen.lnk"))
                {
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen.lnk");
                }
            }

            // Watcher
            if (radioButtonWatcherYes.IsChecked.Value)
            {
                Global.CurrentProgramSettings.UseFenveRenWatcher = true;
                AddStartMenuStartupItem("FenveRen Watcher", "FenveRenWatcher.exe");

                // When its executable exists in the current directory, the helper is also started
                // right away, since KillProgramProcesses stopped it above; the shortcut only
                // covers the next logon.
                if (File.Exists("FenveRenWatcher.exe"))
                {
                    Process exeProcess = new Process();
                    exeProcess.StartInfo.FileName = "FenveRenWatcher.exe";
                    exeProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory + "\\";
                    exeProcess.Start();
                }
            }
            else
            {
                Global.CurrentProgramSettings.UseFenveRenWatcher = false;
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen Watcher.lnk"))
                {
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen Watcher.lnk");
                }
            }

            // BigButton
            if (radioButtonBigButtonYes.IsChecked.Value)
            {
                Global.CurrentProgramSettings.UseBigStartButton = true;
                AddStartMenuStartupItem("FenveRen BigButton Launcher", "FenveRenBigButtonLauncher.exe");

                if (File.Exists("FenveRenBigButtonLauncher.exe"))
                {
                    Process exeProcess = new Process();
                    exeProcess.StartInfo.FileName = "FenveRenBigButtonLauncher.exe";
                    exeProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory + "\\";
                    exeProcess.Start();
                }
            }
            else
            {
                Global.CurrentProgramSettings.UseBigStartButton = false;
                if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen BigButton Launcher.lnk"))
                {
                    File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\FenveRen BigButton Launcher.lnk");
                }
            }

            // Wallpaper style
            if (checkBoxSetWallpaper.IsChecked.Value)
            {
                // The current wallpaper is remembered only if it is not already this program's
                // image, so running the configurator again does not replace the saved original
                // with the program's own file. The check uses the path without its extension
                // because the active file may be the .jpg or the .bmp that SetBackgroundWallpaper
                // converts it to.
                string plainWallpaperFilePath = Environment.CurrentDirectory + "\\Data\\Graphics\\wallpaper.jpg";

                string currentWallpaperFilePathForCheckIfFenveRenAlreadyActivated = Environment.CurrentDirectory + "\\Data\\Graphics\\wallpaper"; // without extension, since either bmp or jpg may be in use

                // CreateSubKey opens the key, or creates it, with write access; it is closed once
                // the value has been read.
                RegistryKey desktopKey = Registry.CurrentUser.CreateSubKey("Control Panel\\Desktop");
                if (desktopKey != null)
                {
                    string currentWallpaper = (string)desktopKey.GetValue("Wallpaper");
                    if (currentWallpaper != null)
                    {
                        // Only remember the current wallpaper if it isn't already ours (e.g. Configure is being re-run)
                        if (!currentWallpaper.Contains(currentWallpaperFilePathForCheckIfFenveRenAlreadyActivated)) // have to use "Contains" instead of !=, and have to use the formatted path b/c of ~ stuff
                        {
                            // Stored escaped for the XML file.
                            // Tools.RestoreFilePathForSerializingToXML undoes this wherever the
                            // path is used, both below and in Uninstall.
                            Global.CurrentProgramSettings.OldWallpaperPath = Tools.EscapeFilePathForSerializingToXML(currentWallpaper);
                        }
                    }
                    desktopKey.Close();
                }

                
                // I always want the fenveren wallpaper to be set:
                SetBackgroundWallpaper(plainWallpaperFilePath);
            }
            else
            {
                // With the box unchecked, the remembered wallpaper is restored, but only if one
                // was recorded earlier.
                if (Global.CurrentProgramSettings.OldWallpaperPath != null)
                {
                    SetBackgroundWallpaper(Tools.RestoreFilePathForSerializingToXML(Global.CurrentProgramSettings.OldWallpaperPath));
                }
            }

            

            // Large DefaultCaret
            if (Global.CurrentProgramSettings.UseLargeCursorCaret)
            {
                // The caret choice comes from the bound setting, not from a control read here: on
                // gives 8 pixels, off gives 1.
                SetCursorCaretWidth(LARGE_CARET_PIXEL_WIDTH);
            }
            else
            {
                SetCursorCaretWidth(1);
            }

            // Photo screensaver:
            if (Global.RunningOnVista() && Global.RunningOn64bitVista()) // it is 64 bit and if Vista - the screensaver must be copied over
            {
                // On 64-bit Vista the system photo screensaver is copied into the program's
                // Binaries\Bin_utils folder. File.Copy without overwrite throws when the target
                // already exists; the exception is logged and ignored, so later runs keep the
                // first copy.
                string vistaScreensaver = Environment.GetEnvironmentVariable("windir") + "\\system32\\PhotoScreenSaver.scr";
                string localScreensaver = Global.CurrentProgramPath + "Binaries\\Bin_utils\\PhotoScreenSaver.scr";

                try
                {
                    if (File.Exists(vistaScreensaver))
                    {
                        File.Copy(vistaScreensaver, localScreensaver);
                    }
                }
                catch (Exception e)
                {
                    Log("On Vista64 but could not copy {S} to {S}!" + vistaScreensaver + localScreensaver);

                }

            }

            // Large Cursor Mouse
            SetMouseCursors(Global.CurrentProgramSettings.UseLargeMouseCursor);

            // If no radio button is checked, GetShutdownType falls back to ShutDownComputer.
            Global.CurrentProgramSettings.ShutDownMode = GetShutdownType();

   

            // Save all the settings out as an XML file to programfiles Admin - FenveRen.exe will watch this file and update as does configure
            Global.CurrentProgramSettings.FenveRenConfiguratorJustModifiedProgramSettings = true;
            // FenveRenConfiguratorJustModifiedProgramSettings is written into the file along with
            // every other setting.
            Global.CurrentProgramSettings.Save();
            

           
            // FenveRen is started only after Save, so it reads the new settings.
            if (checkBoxLaunchOnExit.IsChecked.Value)
            {
                Process exeProcess = new Process();
                exeProcess.StartInfo.FileName = "FenveRen.exe";
                exeProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory + "\\";
                // The main program is started maximized, with the current directory as its working
                // directory.
                exeProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;
                exeProcess.Start();
            }

            if (Global.CurrentProgramSettings.SoftwareTypeUsed == "home")
            {
                // Only the "home" license type gets the screensaver prompt image copied into the
                // Pictures folder.
                PrepMyPicturesDirectory();
            }

          

            Log("Configurator Ended!");
            Log("---------------------");
            Log("");
        }


        /// <summary>
        /// Copies one image into the user's Pictures folder under two names. File.Copy with
        /// overwrite false throws when a target exists; the exception is caught and logged, and the
        /// second copy is skipped if the first one throws. A missing source file only logs and
        /// returns.
        /// </summary>
        private void PrepMyPicturesDirectory()
        {
            Log("Copying U_touch_this_button_to_stop_screensaver photos to my pictures........");

            string sourceFile1 = Environment.CurrentDirectory + "\\Data\\Graphics\\touch_this_button_to_stop_screensaver.jpg";
            string destFile1 = Photos.GetMyPicturesPath() + "U_touch_this_button_to_stop_screensaver.jpg";
            string destFile2 = Photos.GetMyPicturesPath() + "UID2_touch_this_button_to_stop_screensaver.jpg";

            if (!File.Exists(sourceFile1))
            {
                Log("Attempting to copy U_touch_this_button_to_stop_screensaver.jpg's to My Pictures but the source doesn't exist: " + sourceFile1);
                return;
            }

            try
            {
                File.Copy(sourceFile1, destFile1, false);
                File.Copy(sourceFile1, destFile2, false);

            }

            catch (Exception e)
            {
                Log("Failed to copy over Photo screensaver j_touch_this_button_to_stop_screensaver.jpg's. " + e.Message);

            }

            Log(".......copying success!");
        }

        /// <summary>
        /// Reverts caret width, cursors and wallpaper, then stops the program processes. It only
        /// runs on the "uninstall" argument with a loaded settings file.
        /// </summary>
        private void Uninstall()
        {
            // Each setting is reset only if the saved settings show FenveRen turned it on.
            // Choices the user made without FenveRen are left alone.
            if (Global.CurrentProgramSettings.UseLargeCursorCaret)
            {
                SetCursorCaretWidth(1);
            }

            if (Global.CurrentProgramSettings.UseLargeMouseCursor)
            {
                SetMouseCursors(false);
            }


            if (Global.CurrentProgramSettings.UseWallpaperFenveRenStyle)
            {
                // Restore the old wallpaper since it will be left behind without the installer file
                SetBackgroundWallpaper(Tools.RestoreFilePathForSerializingToXML(Global.CurrentProgramSettings.OldWallpaperPath));
            }
            

            KillProgramProcesses();

            Log("Configurator Ended!");
            Log("---------------------");
            Log("");
        }

        /// <summary>
        /// Setting Topmost on and then off brings the window in front of other windows once,
        /// without keeping it always on top.
        /// </summary>
        void Window1_ContentRendered(object sender, EventArgs e)
        {
            WindowState = WindowState.Normal;
            Topmost = true;
            Topmost = false;
        }

        /// <summary>
        /// Stops the main program, the watcher and the big-button launcher by process name through
        /// Tools.KillProcess. This runs before settings are applied, during uninstall, and when an
        /// uninstall finds no settings file.
        /// </summary>
        private void KillProgramProcesses()
        {
            Tools.KillProcess("FenveRen");
            Tools.KillProcess("FenveRenWatcher");
            Tools.KillProcess("FenveRenBigButtonLauncher");
        }

        /// <summary>
        /// Only one OS-specific image set is made visible here; nothing here hides the other set.
        /// </summary>
        private void CustomizePicturesForEachOS()
        {
            if (Global.RunningOnVista())
            {
                vista_image6.Visibility = Visibility.Visible;
                vista_image7.Visibility = Visibility.Visible;
                vista_imageUser.Visibility = Visibility.Visible;
                vista_imagePower.Visibility = Visibility.Visible;
                imageVistaScreensaver.Visibility = Visibility.Visible;
                vista_imageKeyboard.Visibility = Visibility.Visible;
                

            }
            else
            {
                xpimage4.Visibility = Visibility.Visible;
                xpimage5.Visibility = Visibility.Visible;
                xpimageUser.Visibility = Visibility.Visible;
                xpimagePower.Visibility = Visibility.Visible;
                imageXPscreensaver.Visibility = Visibility.Visible;
                xpimageKeyboard.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows a spinner, picks the password source and asks the server for the license type. On
        /// first run it initializes and saves the settings, then runs the strict license check. On
        /// success it stores the type, a default shutdown mode, the serial and the encrypted
        /// password; on failure it shows the failure images and logs the reason.
        /// </summary>
        private void buttonValidate_Click(object sender, RoutedEventArgs e)
        {

            this.Cursor = System.Windows.Input.Cursors.Wait;

            
            // Hide the good and bad pictures and show the spinning anim
            bad1.Visibility = Visibility.Hidden;
            bad2.Visibility = Visibility.Hidden;
            good1.Visibility = Visibility.Hidden;
            good2.Visibility = Visibility.Hidden;

            imageAnim1.Visibility = Visibility.Visible;
            imageAnim2.Visibility = Visibility.Visible;
            // Processes pending window messages so the spinner can appear before the network calls
            // below block this thread.
            System.Windows.Forms.Application.DoEvents();

            string password;
            // The flag is cleared once used, so a second validation without new typing goes
            // through FilterPassword.
            if (m_userChangedPasswordTextbox) // the user typed a new password, so use it as entered
            {
                password = textBoxKey.Text;
                m_userChangedPasswordTextbox = false;
            }
            else
            {
                // Untyped text may be the masked display, which FilterPassword maps back to the
                // stored password.
                password = FilterPassword(textBoxKey.Text);
            }


            // Create the license
            Install install = new Install(textBoxSerialNumber.Text, password);

            
            Global.InitializeGlobalServerBranchAndVersionSettings();

            // Check the type of the license
            string emailAddress = textBoxSerialNumber.Text + "@accounts.example";
            string type = GetUserPosts.GetSoftwareTypeOnLicenseAccount(emailAddress);


            // On first run, Initialize records the serial, the raw password box text and the
            // looked-up type, and Save writes the file before validation. If validation then
            // fails, OnClosed deletes the file on exit.
            if (m_wizardModeBecauseFirstTimeConfiguratorRun)
            {
                Global.CurrentProgramSettings.Initialize(textBoxSerialNumber.Text, 1, textBoxKey.Text, "", type);
               
                Global.CurrentProgramSettings.Save(); // Need this saved so the program settings exist in the external "server" method
            }

            // Validate the login
            GetUserPosts.UserLicenseResult result;
            if (install.IsCurrentLicenseValidStrict(textBoxSerialNumber.Text + "@accounts.example", password, out result))
            {
                // Show correct pictures
                imageAnim1.Visibility = Visibility.Hidden;  // want the spinner NOT to spin anymore
                imageAnim2.Visibility = Visibility.Hidden;

                good1.Visibility = Visibility.Visible;
                good2.Visibility = Visibility.Visible;

                bad1.Visibility = Visibility.Hidden;
                bad2.Visibility = Visibility.Hidden;

                // The type is looked up again after success. The default shutdown mode follows it:
                // "institution" gives GoToLoginScreen, and every other value gives ExitToWindows.
                // This replaces any earlier choice, and the radio buttons are updated to match.
                Global.CurrentProgramSettings.SoftwareTypeUsed = GetUserPosts.GetSoftwareTypeOnLicenseAccount(textBoxSerialNumber.Text + "@accounts.example");

                // Set default shutdown type based on license type
                if (Global.CurrentProgramSettings.SoftwareTypeUsed == "institution")
                {
                    Global.CurrentProgramSettings.ShutDownMode = ProgramSettings.ShutDownOptions.GoToLoginScreen;
                }
                else
                {
                    Global.CurrentProgramSettings.ShutDownMode = ProgramSettings.ShutDownOptions.ExitToWindows;
                }


                SetShutdownTypeRadioButtons(Global.CurrentProgramSettings.ShutDownMode);

                Global.CurrentProgramSettings.LicenseSerialNumber = textBoxSerialNumber.Text;
                // Only the encrypted form is kept in the settings; DisplayPassword and
                // FilterPassword decrypt it when it is needed.
                Global.CurrentProgramSettings.AdminEmailPasswordEncrypted = Tools.Encrypt(password);

                m_licenseValidated = true;
            }
            else
            {

                imageAnim1.Visibility = Visibility.Hidden;  // want the spinner NOT to spin anymore
                imageAnim2.Visibility = Visibility.Hidden;

                bad1.Visibility = Visibility.Visible;
                bad2.Visibility = Visibility.Visible;

                good1.Visibility = Visibility.Hidden;
                good2.Visibility = Visibility.Hidden;

                // A failed validation blocks Save and Finish until a later one succeeds. The
                // reason string is only logged here; the wizard's Next handler shows its own
                // message.
                m_licenseValidated = false;

                string msg = "Validation for license " + textBoxSerialNumber.Text + "@accounts.example has failed. ";

                msg += GetUserPosts.GetUserLicenseStringFromResult(result);

                Log(msg);
            }

            // Turn the wait cursor back to normal
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void AbortIfAnotherInstanceAlreadyRunning()
        {
            // Enforce only one configurator instance running
            Process[] processes = Process.GetProcessesByName("FenveRenConfigure");
            // GetProcessesByName includes the current process, so a count above 1 means at least
            // one other copy is running.
            if (processes.Length > 1) // if this one is already running
            {
                Log("Another instance is running so aborting!");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Checks the radio buttons in a fixed order and returns the first checked one. If none of
        /// the four is checked, it returns ShutDownComputer, the value SetShutdownTypeRadioButtons
        /// maps to radioButtonTurnOff.
        /// </summary>
        private ProgramSettings.ShutDownOptions GetShutdownType()
        {
            if (radioButtonExitToWindows.IsChecked.Value)
                return ProgramSettings.ShutDownOptions.ExitToWindows;

            if (radioButtonHibernate.IsChecked.Value)
                return ProgramSettings.ShutDownOptions.HibernateComputer;

            if (radioButtonLogin.IsChecked.Value)
                return ProgramSettings.ShutDownOptions.GoToLoginScreen;

            if (radioButtonStandBy.IsChecked.Value)
                return ProgramSettings.ShutDownOptions.StandbyComputer;

            return ProgramSettings.ShutDownOptions.ShutDownComputer;
        }

        /// <summary>
        /// The inverse of GetShutdownType: checks the radio button matching the mode. A value
        /// outside the five cases leaves the buttons as they are.
        /// </summary>
        private void SetShutdownTypeRadioButtons(ProgramSettings.ShutDownOptions shutDownMode)
        {
            switch (shutDownMode)
            {
                case ProgramSettings.ShutDownOptions.ExitToWindows:
                    radioButtonExitToWindows.IsChecked = true;
                    break;

                case ProgramSettings.ShutDownOptions.HibernateComputer:
                    radioButtonHibernate.IsChecked = true;
                    break;

                case ProgramSettings.ShutDownOptions.GoToLoginScreen:
                    radioButtonLogin.IsChecked = true;
                    break;

                case ProgramSettings.ShutDownOptions.StandbyComputer:
                    radioButtonStandBy.IsChecked = true;
                    break;

                case ProgramSettings.ShutDownOptions.ShutDownComputer:
                    radioButtonTurnOff.IsChecked = true;
                    break;
            }
        }

        

        private void AddStartMenuStartupItem(string nameOnStartupMenu, string executableName)
        {
            // Creates "<name>.lnk" in the current user's Startup folder through the Windows Script
            // Host shortcut object, so the executable starts at logon. Each run uses the same file
            // name, so repeated saves rewrite one shortcut.
            string shortcutDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\";
            if (!Directory.Exists(shortcutDirectory))
            {
                Directory.CreateDirectory(shortcutDirectory);
            }

            // Create the Start Menu Icon for this computer:
            IWshRuntimeLibrary.WshShellClass shell = new IWshRuntimeLibrary.WshShellClass();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutDirectory + nameOnStartupMenu + ".lnk");
            // The target and working directory come from the process's current directory, like the
            // relative settings-file paths elsewhere, so the configurator must run with the
            // program folder as its working directory.
            shortcut.TargetPath = Environment.CurrentDirectory + "\\" + executableName;
            shortcut.WorkingDirectory = Environment.CurrentDirectory + "\\";
            shortcut.Save();
        }



        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Starts the link's URI as a process, which the shell opens with the handler
            // registered for it; sender must be a Hyperlink with NavigateUri set.
            System.Windows.Documents.Hyperlink h = sender as System.Windows.Documents.Hyperlink;

            Process p = new Process();
            p.StartInfo.FileName = h.NavigateUri.OriginalString;
            p.Start();
        }

        private void Hyperlink_Click2(object sender, RoutedEventArgs e)
        {
            // Same behaviour as Hyperlink_Click.
            System.Windows.Documents.Hyperlink h = sender as System.Windows.Documents.Hyperlink;

            Process p = new Process();
            p.StartInfo.FileName = h.NavigateUri.OriginalString;
            p.Start();
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            // Same behaviour as Hyperlink_Click.
            System.Windows.Documents.Hyperlink h = sender as System.Windows.Documents.Hyperlink;

            Process p = new Process();
            p.StartInfo.FileName = h.NavigateUri.OriginalString;
            p.Start();
        }
        
        private void textBoxKey_GotFocus(object sender, RoutedEventArgs e)
        {
            // Entering a box that shows the masked password clears it so a new password can be
            // typed. Clearing it fires TextChanged, which resets m_licenseValidated.
            if (textBoxKey.Text.Contains("*"))
            {
                textBoxKey.Text = "";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs after every Close, including the one after Finish or Save, where the flag is
            // true and the file stays. The file is deleted only for a first-run session that never
            // validated.
            if (!m_licenseValidated) // They did not validate
            {
                // Settings remained uninitialized, so remove the settings file so that when they run the program, they're presented with the configuration wizard at startup
                if (m_wizardModeBecauseFirstTimeConfiguratorRun)
                {
                    if (File.Exists("Admin\\program_settings.xml"))
                    {
                        File.Delete("Admin\\program_settings.xml");
                    }
                }   
            }

            base.OnClosed(e);
        }


        /// <summary>
        /// Writes each message to the console and appends it, with a timestamp, to the file from
        /// Global.GetCurrentLogfile. The writer is opened and closed on every call, and any
        /// exception is swallowed so a logging problem never interrupts configuration.
        /// </summary>
        private void Log(string text)
        {
            Console.WriteLine(text);

            try
            {
                string filename = FenveRen.Global.GetCurrentLogfile(LOG_FILENAME, ".txt");

                using (StreamWriter sw = new System.IO.StreamWriter(filename, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " - " + text);
                }
            }
            catch (Exception e)
            {
                // Don't throw exception on log problem
            }
        }


        private void EnableActiveContentToBeLoadedFromLocal()
        {
            Log("Adding Needed reg keys for Java games to be played in our IE on Vista...");
            if (Global.RunningOnVista())
            {
                RegistryKey key;
                // Vista only: under the current user's Internet Explorer FeatureControl keys, sets
                // FEATURE_LOCALMACHINE_LOCKDOWN for iexplore.exe to 0 and LOCALMACHINE_CD_UNLOCK
                // to 0. The string "00000000" is converted to the DWORD 0 because the value kind
                // is DWord.
                key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_LOCALMACHINE_LOCKDOWN");
                if (key != null)
                {
                    key.SetValue("iexplore.exe", "00000000", RegistryValueKind.DWord);
                }


                key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_LOCALMACHINE_LOCKDOWN\\Settings");
                if (key != null)
                {
                    key.SetValue("LOCALMACHINE_CD_UNLOCK", "00000000", RegistryValueKind.DWord);
                }
            }
           
            Log("....reg keys for Java games should be added!");
        }

        private void SetCursorCaretWidth(int widthInPixels)
        {
            // SPI_SETCARETWIDTH takes the width in pvParam, so it goes through the int overload
            // with uiParam 0.
            SystemParametersInfo(SPI_SETCARETWIDTH, 0, widthInPixels, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }

        private void DisableScreenSaver(bool disable)
        {
            // With SPI_SETSCREENSAVEACTIVE, uiParam 0 turns the screensaver off and 1 turns it
            // on. With fWinIni 0 the change is not written to the profile.
            if (disable)
                SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 0, IntPtr.Zero, 0);
            else
                SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, 1, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Writes a cursor scheme name and one file per pointer role under
        /// HKEY_CURRENT_USER\Control Panel\Cursors. The large set points at the "_rl" files in
        /// %SYSTEMROOT%\cursors, stored as ExpandString so the variable is expanded when read; the
        /// default set writes empty paths under "Windows Default". If the key cannot be opened
        /// nothing is written, but SPI_SETCURSORS still asks Windows to reload the cursors from the
        /// registry.
        /// </summary>
        private void SetMouseCursors(bool large)
        {
            // Write the Registry keys
            RegistryKey cursorsKey;
            cursorsKey = Registry.CurrentUser.CreateSubKey("Control Panel\\Cursors");
            if (large)
            {
                if (cursorsKey != null)
                {

                    cursorsKey.SetValue("", "Windows Black (extra large)", RegistryValueKind.String);
                    cursorsKey.SetValue("Arrow", "%SYSTEMROOT%\\cursors\\arrow_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Help", "%SYSTEMROOT%\\cursors\\help_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("AppStarting", "%SYSTEMROOT%\\cursors\\wait_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Wait", "%SYSTEMROOT%\\cursors\\busy_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Crosshair", "%SYSTEMROOT%\\cursors\\cross_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("IBeam", "%SYSTEMROOT%\\cursors\\beam_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("NWPen", "%SYSTEMROOT%\\cursors\\pen_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("No", "%SYSTEMROOT%\\cursors\\no_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNS", "%SYSTEMROOT%\\cursors\\size4_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeWE", "%SYSTEMROOT%\\cursors\\size3_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNWSE", "%SYSTEMROOT%\\cursors\\size2_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNESW", "%SYSTEMROOT%\\cursors\\size1_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeAll", "%SYSTEMROOT%\\cursors\\move_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("UpArrow", "%SYSTEMROOT%\\cursors\\up_rl.cur", RegistryValueKind.ExpandString);
                    cursorsKey.Close();
                }
            }
            else
            {
                if (cursorsKey != null)
                {
                    cursorsKey.SetValue("", "Windows Default", RegistryValueKind.String);
                    cursorsKey.SetValue("Arrow", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Help", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("AppStarting", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Wait", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("Crosshair", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("IBeam", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("NWPen", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("No", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNS", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeWE", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNWSE", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeNESW", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("SizeAll", "", RegistryValueKind.ExpandString);
                    cursorsKey.SetValue("UpArrow", "", RegistryValueKind.ExpandString);
                    cursorsKey.Close();
                }
            }

            // Tell Windows to reload the cursors
            SystemParametersInfo(SPI_SETCURSORS, 0, (string)null, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
        }



        private void SetBackgroundWallpaper(string wallpaperPath)
        {
            // A missing file is only logged, and the wallpaper stays as it is.
            if (File.Exists(wallpaperPath))
            {
                // The format check looks for ".bmp" or ".jpg" anywhere in the lowercased path, not
                // only at the end.
                if (!wallpaperPath.ToLower().Contains(".bmp") && !wallpaperPath.ToLower().Contains(".jpg"))
                {
                    Log("Tried to switch to an invalid wallpaper format (must be bmp or jpg)");
                    return;
                }

                if (wallpaperPath.Contains("jpg")) // xp doesn't support JPEG only bmp
                {
                    if (!Global.RunningOnVista())
                    {
                        // Off Vista, a JPEG is saved as a .bmp with the same base name in the same
                        // folder, and that file becomes the wallpaper. For example,
                        // Data\Graphics\wallpaper.jpg becomes Data\Graphics\wallpaper.bmp, which
                        // is why FinalizeConfiguration matches the path without its extension.
                        string bmpWallpaperName = System.IO.Path.GetDirectoryName(wallpaperPath) + "\\" + System.IO.Path.GetFileNameWithoutExtension(wallpaperPath) + ".bmp";
                        using (System.Drawing.Bitmap wallpaperBitmap = new System.Drawing.Bitmap(wallpaperPath))
                        {
                            wallpaperBitmap.Save(bmpWallpaperName, System.Drawing.Imaging.ImageFormat.Bmp);
                        }
                        wallpaperPath = bmpWallpaperName; // over-write this
                    }
                }

                Log("Setting current wallpaperpath to: " + wallpaperPath);

                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, wallpaperPath, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            }
            else
            {
                Log("Wallpaper path didn't exist: " + wallpaperPath);
            }
        }

        private void microphoneTab_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is true when the panel turns visible, so the list is rebuilt each time the
            // user returns to it.
            if ((bool)e.NewValue) // going from hidden to visible 
            {
                Log("Populating audio combo-box as tab being made visiblee...");
                PopulateAudioDevicesCombobox();
                Log("... discovered audio settings for combobox! Done audio for now.");
            }
        }

        /// <summary>
        /// Refills the device list, then selects the saved device, or the first device when none is
        /// saved. The bound AudioInputDevice is captured before items are added and written back
        /// afterwards so the saved choice survives.
        /// </summary>
        private void PopulateAudioDevicesCombobox()
        {
          
            Log("Getting audio device descriptions...");
            List<string> deviceDescriptions = SoundRecorder.GetRecordDeviceDescriptions();
            Log(".......success!");

            Log("Adding audio items to the combobox....");
            string saved = Global.CurrentProgramSettings.AudioInputDevice;

            comboBoxAudioDevices.Items.Clear();
            foreach (string s in deviceDescriptions)
            {
                comboBoxAudioDevices.Items.Add(s);
            }

            Global.CurrentProgramSettings.AudioInputDevice = saved; // necessary b/c something is automatically changing this when the items are added to the combobox.....
            Log(".......success!");

            Log("Selecting first item in audio devices combobox....");
            if (Global.CurrentProgramSettings.AudioInputDevice == null || Global.CurrentProgramSettings.AudioInputDevice == "")
            {
                Log("... hasn't chosen a audio device yet, so choose first one...");
                // With no recording devices the list stays empty and nothing is selected.
                if (comboBoxAudioDevices.Items.Count > 0)
                {
                    comboBoxAudioDevices.SelectedIndex = 0;
                }
            }
            else
            {
                comboBoxAudioDevices.SelectedItem = Global.CurrentProgramSettings.AudioInputDevice; // select the one saved from the settings file
            }
            Log("....success!");
        }

        private void buttonPlayTestSound_Click(object sender, RoutedEventArgs e)
        {
            imageAnimPlaysound.Visibility = Visibility.Visible;
            System.Windows.Forms.Application.DoEvents();

            Uri wavuri = new Uri("Kopete_notify.wav", UriKind.Relative);
            // The WAV comes from the application's resources, not from a file on disk.
            System.Windows.Resources.StreamResourceInfo wavstream = System.Windows.Application.GetResourceStream(wavuri);
            m_soundPlayer.Stream = wavstream.Stream;
            
            // SoundPlayer.Play returns at once. The loop below keeps the spinner up for 400 rounds
            // of message pumping plus a 1 ms sleep, at least about 0.4 seconds, while the sound
            // plays on.
            m_soundPlayer.Play();
            for (int i = 0; i < 400; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(1);
            }

            imageAnimPlaysound.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Toggles a test recording. Starting deletes any old WAV and MP3 so playback cannot pick
        /// up a stale file, opens a 16-bit mono WAV writer and starts capturing from the chosen
        /// device. Stopping closes the file and converts it to MP3 for the Vista playback path.
        /// </summary>
        private void buttonTestRecord_Click(object sender, RoutedEventArgs e)
        {
            string tempDirectory = Global.CurrentProgramPath + "Admin\\Temp\\";
            if (!Directory.Exists(tempDirectory))
                Directory.CreateDirectory(tempDirectory);

            string recordFilenameWAV = tempDirectory + "message.wav";
            string recordFilenameMP3 = SoundRecorder.ConvertWAVFileNametoMP3FileName(recordFilenameWAV);

            

            if (!m_recordingSound)
            {
                m_recordingSound = true;

             

              imageAnimRecord.Visibility = Visibility.Visible;

                if (File.Exists(recordFilenameWAV))
                    File.Delete(recordFilenameWAV);

                if (File.Exists(recordFilenameMP3))
                    File.Delete(recordFilenameMP3);

                // The capture below does not go through this object; it uses waveInStream and
                // writer.
                m_soundRecorder = new SoundRecorder(recordFilenameWAV);


                try
                {
                // 22,050 samples per second at 2 bytes each and 1 channel gives 44,100 bytes of
                // audio per second.
                NAudio.Wave.WaveFormat format = new NAudio.Wave.WaveFormat(22050, 16, 1);
                writer = new NAudio.Wave.WaveFileWriter(recordFilenameWAV, format);

                // The combo box text is mapped to a device index by
                // SoundRecorder.ConvertDeviceStringToIndex.
                int deviceNumber = SoundRecorder.ConvertDeviceStringToIndex(comboBoxAudioDevices.Text);

                waveInStream = new NAudio.Wave.WaveIn();
                waveInStream.DeviceNumber = deviceNumber;
                waveInStream.WaveFormat = format;
                
                waveInStream.DataAvailable += waveInStream_DataAvailable;
                waveInStream.RecordingStopped += new EventHandler<NAudio.Wave.StoppedEventArgs>(waveInStream_RecordingStopped);
                // Streams are kept in this list so they stay reachable while recording callbacks
                // are pending. StopRecording disposes a stream and removes its entry.
                m_listOfStreamRefsSoTheyAreNotGC.Add(waveInStream);
              

                // The start time is taken only after StartRecording returns, so the logged length
                // counts from actual capture.
                waveInStream.StartRecording();

                m_startTimePoint = DateTime.Now;
                }
                catch (Exception ee)
               {
                    // The file is closed and the screen left as before, so a new try can delete it.
                    Log("Error starting the test recording: " + ee.Message);
                    StopRecording();
                    waveInStream_RecordingStopped(this, null);
                    imageAnimRecord.Visibility = Visibility.Hidden;
                    m_recordingSound = false;
                    System.Windows.MessageBox.Show("The test recording could not start. Check the microphone.\n\n" + ee.Message);
                    return;
                }




                 


                // The new label tells the user that the next click stops; m_recordingSound is what
                // the handler actually branches on.
                buttonTestRecord.Content = "Stop Recording";
            }
            else
            {
                // Stop recording

                StopRecording();
                
                m_stopTimePoint = DateTime.Now;
                // The elapsed time is only written to the console.
                TimeSpan ts = m_stopTimePoint.Subtract(m_startTimePoint);
                Console.WriteLine("Record:      " + ts.TotalMilliseconds);


                imageAnimRecord.Visibility = Visibility.Hidden;
                buttonTestRecord.Content = "Make a Test Recording";
                m_recordingSound = false;

                // Make the MP3 so it's ready for playback
                SoundRecorder.ConvertWAVtoMP3(recordFilenameWAV);
            }

        }
        /// <summary>
        /// waveInStream is the active capture device. writer is the open WAV file, and it is null
        /// whenever no file is open; both callbacks check for that.
        /// </summary>
        NAudio.Wave.WaveIn waveInStream; 
        NAudio.Wave.WaveFileWriter writer;
        private List<WaveIn> m_listOfStreamRefsSoTheyAreNotGC = new List<WaveIn>();

        void waveInStream_DataAvailable(object sender, NAudio.Wave.WaveInEventArgs e)
        {
            if (writer != null)
            {
                // Only BytesRecorded bytes are written, because the buffer can be larger than the
                // part filled by this callback.
                writer.WriteData(e.Buffer, 0, e.BytesRecorded);
            }
        }

        /// <summary>
        /// Toggles playback of the last test recording, which requires the WAV to exist. The timer
        /// interval is twice the recorded length; for example, a 3,000 ms recording gives a 6,000
        /// ms timeout. On Vista the MP3 plays through MediaPlayer and the timer starts once
        /// MediaOpened fires; elsewhere the WAV plays through SoundPlayer and the timer starts
        /// immediately.
        /// </summary>
        void buttonTestPlayback_Click(object sender, RoutedEventArgs e)
        {
            string tempDirectory = Global.CurrentProgramPath + "Admin\\Temp\\";

            string recordFilenameWAV = tempDirectory + "message.wav";

            if (!m_playingBackSound)
            {
                if (!File.Exists(recordFilenameWAV))
                {
                    System.Windows.MessageBox.Show("You didn't make a test recording yet! Make one first.");
                    return;
                }

                m_playingBackSound = true;
                imageAnimPlayback.Visibility = Visibility.Visible;
                buttonTestPlayback.Content = "Stop Playback";

                m_playbackTimer = new System.Windows.Forms.Timer();

                
             

                int estimatedDurationInMS = SoundRecorder.GetDurationMS(recordFilenameWAV);
                estimatedDurationInMS = estimatedDurationInMS * 2; // due to write delay - so use estimate + write delay as timout for playing the sound!
                m_playbackTimer.Interval = estimatedDurationInMS;
                m_playbackTimer.Tick += new EventHandler(m_playbackTimer_Tick);

                Console.WriteLine("Predicted:   " + estimatedDurationInMS);

                if (Global.RunningOnVista())
                {
                    m_mediaSoundPlayer = new System.Windows.Media.MediaPlayer();
                    m_mediaSoundPlayer.Volume = 1.0;
                    m_mediaSoundPlayer.MediaOpened += new EventHandler(m_mediaSoundPlayer_MediaOpened);

                    string fileName = SoundRecorder.ConvertWAVFileNametoMP3FileName(recordFilenameWAV);
                    // new Uri(string) needs an absolute path here, so Global.CurrentProgramPath
                    // must be absolute.
                    m_mediaSoundPlayer.Open(new Uri(fileName));

                }
                else
                {
                    m_soundPlayer.SoundLocation = recordFilenameWAV;
                    m_soundPlayer.Load();
                    m_soundPlayer.Play();
                    m_playbackTimer.Start();

                }

            }
            else
            {
                // Stop playing the voice:
                m_playbackTimer_Tick(new Object(), new EventArgs());
            }
        }
        

        /// <summary>
        /// Closing the writer completes the WAV file, and setting it to null makes later calls do
        /// nothing. This handler can run several times for one recording: from StopRecording, from
        /// the start failure path and from NAudio's own event.
        /// </summary>
        void waveInStream_RecordingStopped(object sender, NAudio.Wave.StoppedEventArgs e)
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        /// <summary>
        /// Playback and the timeout both start only after the file has opened, so the timeout is
        /// measured from when the sound begins.
        /// </summary>
        void m_mediaSoundPlayer_MediaOpened(object sender, EventArgs e)
        {
            m_mediaSoundPlayer.Play();
            m_playbackTimer.Start();
            
          
        }

        /// <summary>
        /// Stops capture and completes the WAV straight away, then disposes the stream and drops it
        /// from the reference list. The playback timer's tick also calls this, so stopping playback
        /// ends any recording still in progress.
        /// </summary>
        private void StopRecording()
        {
            if (waveInStream != null)
            {
                waveInStream.StopRecording();
                // WaveIn posts RecordingStopped to the dispatcher, so it comes after the caller has
                // already started the MP3 conversion; the WAV is completed here instead.
                waveInStream_RecordingStopped(waveInStream, null);
                waveInStream.Dispose();
                m_listOfStreamRefsSoTheyAreNotGC.Remove(waveInStream);
            }
        }

        /// <summary>
        /// Handles both the timeout and a manual stop: stops whichever player ran, closes the
        /// MediaPlayer, stops the timer and restores the playback button.
        /// </summary>
        void m_playbackTimer_Tick(object sender, EventArgs e)
        {
            StopRecording(); // just in case it's still recording for some reason

            if (m_soundPlayer != null)
            {
                m_soundPlayer.Stop();
            }

            if (m_mediaSoundPlayer != null)
            {
                m_mediaSoundPlayer.Stop();
                m_mediaSoundPlayer.Close();
            }
            
            if (m_playbackTimer != null)
            {
                m_playbackTimer.Stop();
            }

            imageAnimPlayback.Visibility = Visibility.Hidden;
            buttonTestPlayback.Content = "Listen to Test Recording";
            m_playingBackSound = false;

            Console.WriteLine("Timer timed out.......");
        }
        
        private void textBoxKey_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return calls buttonNext_Click, which acts on the button's current label; on the
            // wizard's license panel that label is Validate.
            if (e.Key == Key.Return) // automatically go to the next (validate) screen if they press the return key while in the password field - was a big frustration of users
            {
                buttonNext_Click(new object(), new RoutedEventArgs());
            }
            // Set for every key, including navigation keys, so any key press marks the box as
            // user-edited.
            m_userChangedPasswordTextbox = true; // remember that the user typed into the password field
        }

        private void buttonOpenMicrophoneControlPanel_Click(object sender, RoutedEventArgs e)
        {
                Process exeProcess = new Process();                             
		// control.exe opens the recording devices page. Vista uses the canonical page name; other
		// systems use mmsys.cpl with a tab index.
		exeProcess.StartInfo.FileName = "control";
                if (Global.RunningOnVista())
                {
                    exeProcess.StartInfo.Arguments = "/name Microsoft.AudioDevicesAndSoundThemes /page 1";
                }
                else
                {
                    exeProcess.StartInfo.Arguments = "mmsys.cpl,@0,2"; // sounds and audio devs, audio, recording (then you click on it and then press properties)
                }
                
		// The working directory is set to the Windows system folder.
		exeProcess.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
		exeProcess.Start();
        }

        private void buttonOpenControlPanelScreensaver_Click(object sender, RoutedEventArgs e)
        {
            Process exeProcess = new Process();
            // Opens the screensaver settings page through control.exe, with different arguments on
            // Vista and on other systems.
            exeProcess.StartInfo.FileName = "control";
            if (Global.RunningOnVista())
            {
                exeProcess.StartInfo.Arguments = "desk.cpl,screensaver,@screensaver";
            }
            else
            {
                exeProcess.StartInfo.Arguments = "desk.cpl,@0,1"; // 1 for screensaver
            }

            exeProcess.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System); // This is needed.
            
            exeProcess.Start();
        }

        private void buttonOpenControlPanelUsers_Click(object sender, RoutedEventArgs e)
        {
            Process exeProcess = new Process();
            exeProcess.StartInfo.FileName = "control";
            // "userpasswords2" opens the user accounts dialog, where automatic login can be set.
            exeProcess.StartInfo.Arguments = "userpasswords2";
            exeProcess.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System); // This is needed.
            exeProcess.Start();
        }


        private void buttonOpenControlPanelPower_Click(object sender, RoutedEventArgs e)
        {
            Process exeProcess = new Process();
            // The .cpl file is the FileName itself, so it is opened through shell execution rather
            // than as control.exe arguments.
            exeProcess.StartInfo.FileName = "powercfg.cpl";

            exeProcess.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System); // This is needed.
            exeProcess.Start();
        }

        private void buttonSlowdownKeyboard_Click(object sender, RoutedEventArgs e)
        {
            Process exeProcess = new Process();
            exeProcess.StartInfo.FileName = "control";

            // Both branches pass the same argument, so the keyboard page opens the same way on
            // every OS version.
            if (Global.RunningOnVista())
            {
                exeProcess.StartInfo.Arguments = "main.cpl,@1"; // ,@0 for buttons
            }
            else
            {
                exeProcess.StartInfo.Arguments = "main.cpl,@1"; // ,@0 for buttons
            }

            exeProcess.StartInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System); // This is needed.
            exeProcess.Start();
        }


        /// <summary>
        /// Decrypts the password and masks its first half with asterisks for display.
        /// </summary>
        private string DisplayPassword(string p)
        {
            string decrypted = Tools.Decrypt(p);
            // Masks the first ceil(n/2) characters. For example, "abcdefg" (7 characters) gives
            // halfLength 4 and displays "****efg"; a 1-character password shows as "*". An empty
            // password produces an empty string with no asterisk, which FilterPassword then treats
            // as typed text.
            int halfLength = (int)Math.Ceiling(decrypted.Length / 2.0);

            StringBuilder ret = new StringBuilder();

            for (int i = 0; i < halfLength; i++)
            {
                ret.Append("*");
            }

            ret.Append(decrypted.Substring(halfLength, decrypted.Length - halfLength));

            return ret.ToString();
        }

        private void textBoxSerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the serial means the license must be validated again before Save or
            // Finish.
            m_licenseValidated = false;
        }

        private void textBoxKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the password, including the clearing done on focus, means the license
            // must be validated again before Save or Finish.
            m_licenseValidated = false;
        }
    }


    
}
