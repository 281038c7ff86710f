using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.Runtime.InteropServices;

using System.Threading;

using System.Windows.Forms;
using System.Collections;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for FormGameSelector.xaml
    /// </summary>
    public partial class FormGameSelector : Window
    {
        /// <summary>
        /// ShowNewGameMenu sets this to false for a sub-menu. A sub-menu then closes, where the
        /// root selector hides, in the timer tick, in RunFlashGame's home path and in
        /// buttonPrevious_Click.
        /// </summary>
        public bool IsRootPanel { get { return m_isRootPanel; } set { m_isRootPanel = value; } }
        private bool m_isRootPanel = true;
        
        
        /// <summary>
        /// The timer tick uses these Win32 calls to force the running game's main window above this
        /// full-screen window.
        /// </summary>
        [DllImport("user32")]
        public static extern int SetForegroundWindow(IntPtr hwnd);
        
        /// <summary>
        /// The values -1 and -2 are the Win32 special insert-after handles for the topmost and
        /// non-topmost z-order bands.
        /// </summary>
        public IntPtr HWND_TOPMOST = new IntPtr(-1);
        public IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// SWP_NOSIZE keeps the current size, so the zero cx and cy passed in the tick are ignored.
        /// No no-move flag is passed, so the window is also placed at 0,0.
        /// </summary>
        public int SWP_NOSIZE = 0x0001;
        [DllImport("user32.dll")]
        public static extern int SetWindowPos(IntPtr hwnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int wFlags);

        [DllImport("user32.dll")]
        public static extern int BringWindowToTop(IntPtr hwnd);
        
        
        /// <summary>
        /// Compared with the jar process's exit code in currentGameProcess_Exited. Enum values
        /// start at 0, so exit code 0 means RETURN_TO_HOME and brings back the main menu; any other
        /// code, such as 1, only ends the game.
        /// </summary>
        private enum GAME_RETURN_CODES
        {
            RETURN_TO_HOME,
            RETURN_TO_GAME_SELECTOR
        }

        private const int BUTTON_MARGIN = 15;
        /// <summary>
        /// Button size is the screen size divided by these values. For example, a 1920x1080 screen
        /// gives buttons 1920 / 4.4 ≈ 436 wide and 1080 / 3.6 = 300 high, each with a 15-unit
        /// margin on every side.
        /// </summary>
        private double BUTTON_WIDTH_DIVIDER = 4.4;
        private double BUTTON_HEIGHT_DIVIDER = 3.6;

        private WrapPanel m_wrapPanelGames;

        /// <summary>
        /// Holds the usage label of the running jar game so the Exited handler can record its
        /// finish. It is empty when ConvertURLToGameUsageConstant did not recognise the path, and
        /// the finish record is then skipped.
        /// </summary>
        private string majorUsageTerm = "";
        /// <summary>
        /// Maps full game paths to the argument string passed to a jar game at start. It is built
        /// on the first lookup by GenerateJavaSecurityStringHashTable.
        /// </summary>
        private Hashtable m_securityStringHashTable = null;
        /// <summary>
        /// Set when a launch begins and cleared when it ends or fails. While it is true, every
        /// button click is ignored.
        /// </summary>
        private bool m_gameIsCurrentlyRunning = false;
        /// <summary>
        /// Started after a jar game launches and stopped in the process's Exited handler.
        /// </summary>
        private System.Windows.Forms.Timer m_bringJavaToFrontTimer;
        /// <summary>
        /// Holds the most recently launched jar process. It is disposed before the next launch
        /// replaces it, and it is killed if this window becomes hidden while the process still
        /// runs.
        /// </summary>
        private System.Diagnostics.Process m_currentGameProcess = null;

        private FormGameSelector m_childFormGame = null;   // Used when there are games groups, or more than a certain number of games

        public WrapPanel WrapPanelGames
        {
            get { return m_wrapPanelGames; }
            set { m_wrapPanelGames = value; }
        }
                

        public FormGameSelector()
        {
            this.InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;
            // Hiding this window kills a running jar game; see FormGameSelector_IsVisibleChanged.
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(FormGameSelector_IsVisibleChanged);
            m_bringJavaToFrontTimer = new System.Windows.Forms.Timer();
            m_bringJavaToFrontTimer.Tick += new EventHandler(m_bringJavaToFrontTimer_Tick);
                      
            // 4000 ms, so the game window is pushed to the front every four seconds while the
            // timer runs.
            m_bringJavaToFrontTimer.Interval = 4000;

            Global.Log("FormGameSelector created", false, ProgramSettings.LogLevels.TRACE);
        }

        /// <summary>
        /// Fires on any visibility change but acts only when the window has become Hidden. A
        /// still-running jar game is then killed, and because EnableRaisingEvents is set, its
        /// Exited handler still runs to clean up.
        /// </summary>
        void FormGameSelector_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((this.Visibility == Visibility.Hidden) &&
                (m_currentGameProcess != null) && (!m_currentGameProcess.HasExited))
            {
                m_currentGameProcess.Kill();
            }
        }

        /// <summary>
        /// Each tick raises the game's main window and makes it topmost. A sub-menu selector closes
        /// itself on its first tick, so the parent's ShowDialog in ShowNewGameMenu returns while
        /// the game keeps running.
        /// </summary>
        void m_bringJavaToFrontTimer_Tick(object sender, EventArgs e)
        {
            SetForegroundWindow(m_currentGameProcess.MainWindowHandle);
            BringWindowToTop(m_currentGameProcess.MainWindowHandle);
            SetWindowPos(m_currentGameProcess.MainWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE);

            if (!m_isRootPanel)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Buttons are built here, right after XAML initialisation, so every new FormGameSelector
        /// starts with the default menu. ShowNewGameMenu clears that before adding sub-menu
        /// buttons.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Global.Log("FormGameSelector - OnInitialized - completed", false, ProgramSettings.LogLevels.TRACE);
            GenerateGameHierarchy();

        }

        private void GenerateGameHierarchy()
        {
            // This directory check and count are resolved against the current directory. The game
            // file checks in the builders are prefixed with Global.CurrentProgramPath instead.
            if (Directory.Exists(@"Binaries\Games\"))
            {
                int numGameDirs = Directory.GetDirectories(@"Binaries\Games\").Length;
                int autoCorrectedNumGameDirs = 0;

                bool tooManyGamesToDisplay = false;
                // autoCorrectedNumGameDirs is 0, so the test reduces to more than six folders. For
                // example, 7 game folders give the three category buttons, while 6 give the flat
                // list.
                if (numGameDirs + autoCorrectedNumGameDirs > 6)
                {
                    tooManyGamesToDisplay = true;
                }

                if (tooManyGamesToDisplay)
                {
                    CreateMultipleMenuOfGames();
                }
                else
                {
                    CreateSingleMenuOfGames();
                }

                return;
            }
            else
            {
                // With no games folder, nothing is added and the panel stays empty.
                Global.Log("FormGameSelector: Directory doesn't even exist: " + @"Binaries\Games\", true);
            }
        }

        /// <summary>
        /// Adds three category buttons whether or not any game in that category exists. Their
        /// StringData contains _MENU, which the click handler routes to ShowNewGameMenu.
        /// </summary>
        public void CreateMultipleMenuOfGames()
        {
            double buttonHeight = Global.ScreenHeight / BUTTON_HEIGHT_DIVIDER;
            double buttonWidth = Global.ScreenWidth / BUTTON_WIDTH_DIVIDER;

            ImageAndSingleTextButton currentButton;

            // Add in menus themselves
            currentButton = new ImageAndSingleTextButton();
            currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
            currentButton.Margin = new Thickness(BUTTON_MARGIN);
            currentButton.MyText = "  Card Games  ";
            currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/games.png"));
            // ShowNewGameMenu matches these tags with Contains: CARD_MENU selects BuildCardMenu,
            // TRIVIA_MENU selects BuildTriviaMenu and BOARD_MENU selects BuildBoardMenu.
            currentButton.StringData = "CARD_MENU";
            currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
            wrapPanelGameList.Children.Add(currentButton);

            currentButton = new ImageAndSingleTextButton();
            currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
            currentButton.Margin = new Thickness(BUTTON_MARGIN);
            currentButton.MyText = "Trivia Quiz";
            currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/trivia.png"));
            currentButton.StringData = "TRIVIA_MENU";
            currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
            wrapPanelGameList.Children.Add(currentButton);

            currentButton = new ImageAndSingleTextButton();
            currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
            currentButton.Margin = new Thickness(BUTTON_MARGIN);
            currentButton.MyText = "  Board Games  ";
            currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/tictac.jpg"));
            currentButton.StringData = "BOARD_MENU";
            currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
            wrapPanelGameList.Children.Add(currentButton);
        }

        /// <summary>
        /// Adds a button for each of the two HTML games whose file exists, then always adds a
        /// web-link button as the last one.
        /// </summary>
        public void CreateSingleMenuOfGames()
        {
            ImageAndSingleTextButton currentButton;

            double buttonHeight = Global.ScreenHeight / BUTTON_HEIGHT_DIVIDER;
            double buttonWidth = Global.ScreenWidth / BUTTON_WIDTH_DIVIDER;

            // StringData holds the full path built from Global.CurrentProgramPath. That same path
            // is the click handler's input, the argument to RunFlashGame and the key format of the
            // argument table.
            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\Memory\Memory.html"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.MyText = "  Memory  ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/memory.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\Memory\Memory.html";
                currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                wrapPanelGameList.Children.Add(currentButton);
            }
            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\SimonSays_Improved\SimonSays.html"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = " Simon Says ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/simon.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\SimonSays_Improved\SimonSays.html";
                currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
                wrapPanelGameList.Children.Add(currentButton);
            }
            
            currentButton = new ImageAndSingleTextButton();
            currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
            currentButton.Margin = new Thickness(BUTTON_MARGIN);
            currentButton.MyText = "Get More Games!";
            currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/fontPlus.png"));
            currentButton.StringData = "http://gamecatalog.example/games/";
            currentButton.MyButtonClicked += new RoutedEventHandler(GenericGame_MyButtonClicked);
            wrapPanelGameList.Children.Add(currentButton);
        }

        public void GenericGame_MyButtonClicked(object sender, RoutedEventArgs e)
        {
            if (!m_gameIsCurrentlyRunning)
            {
                ImageAndSingleTextButton clicked = sender as ImageAndSingleTextButton;

                if (clicked.StringData.ToLower().Contains(".jar"))
                {
                    // The flag is set before launching so a second click during start-up is
                    // ignored. RunStandAloneJavaGame clears it on failure, and the Exited handler
                    // clears it otherwise.
                    m_gameIsCurrentlyRunning = true;
                    RunStandAloneJavaGame(clicked.StringData);
                }
                else if (clicked.StringData.ToLower().Contains(".html"))
                {
                    m_gameIsCurrentlyRunning = true;
                    RunFlashGame(clicked.StringData);
                }
                else if (clicked.StringData.ToLower().Contains("http://"))
                {
                    // No running flag is set here, because ShowDialog blocks this window until the
                    // browser closes.
                    FormBrowser browser = new FormBrowser(FormBrowser.BrowserState.FROM_GAMES_PAGE);
                    browser.Navigate(clicked.StringData);
                    browser.ShowDialog();
                }
                else if (clicked.StringData.ToLower().Contains(".exe"))
                {
                    m_gameIsCurrentlyRunning = true;
                }
                else if (clicked.StringData.ToLower().Contains("_MENU".ToLower()))
                {
                    ShowNewGameMenu(clicked.StringData);
                }
                else
                {
                    Global.Log("Tried to launch GAME that wasn't a JAR, HTML or EXE.", true);
                }
            }
        }

        /// <summary>
        /// Opens a sub-menu as a new modal FormGameSelector whose buttons are wired to the child's
        /// own click handler. An unrecognised menu type leaves the child empty.
        /// </summary>
        private void ShowNewGameMenu(string menuType)
        {
            m_childFormGame = new FormGameSelector();
            m_childFormGame.IsRootPanel = false;
            // The child's OnInitialized has already added the default menu, so the panel is
            // cleared before the sub-menu buttons go in.
            m_childFormGame.wrapPanelGameList.Children.Clear();
            if (menuType.Contains("CARD_MENU"))
            {
                BuildCardMenu(m_childFormGame);
            }
            else if (menuType.Contains("TRIVIA_MENU"))
            {
                BuildTriviaMenu(m_childFormGame);
            }
            else if (menuType.Contains("BOARD_MENU"))
            {
                BuildBoardMenu(m_childFormGame);
            }
            // Hiding only the grid leaves the window's own visibility alone, so IsVisibleChanged
            // does not kill a running game.
            this.GameSelectorGrid.Visibility = Visibility.Hidden;
            // ShowDialog blocks until the child closes, for example through its back button or on
            // its first timer tick after a jar launch. The grid is shown again afterwards.
            m_childFormGame.ShowDialog();
            this.GameSelectorGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds a button for each of the three trivia jar games whose file exists. Handlers are
        /// wired to F's GenericGame_MyButtonClicked, so the launch, its running flag and its
        /// process belong to the child window, not to this one.
        /// </summary>
        private void BuildTriviaMenu(FormGameSelector F)
        {
            WrapPanel newWrapPanel = F.wrapPanelGameList;
            ImageAndSingleTextButton currentButton;

            double buttonHeight = Global.ScreenHeight / BUTTON_HEIGHT_DIVIDER;
            double buttonWidth = Global.ScreenWidth / BUTTON_WIDTH_DIVIDER;

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\NameThatTune_Standalone\NameThatTune-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "Name That Tune";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/broadway1.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\NameThatTune_Standalone\NameThatTune-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\WhoWhatWhere_Standalone\WhoWhatWhere-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "Who What Where";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/talker.jpg"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\WhoWhatWhere_Standalone\WhoWhatWhere-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\SimpleLifeTrivia_Standalone\SimpleLifeTrivia-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "   Life Trivia   ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/trivia.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\SimpleLifeTrivia_Standalone\SimpleLifeTrivia-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }
        }

        /// <summary>
        /// Same pattern for board games: two jar games and the HTML Simon Says, each only if its
        /// file exists and each wired to F's handler.
        /// </summary>
        private void BuildBoardMenu(FormGameSelector F)
        {
            WrapPanel newWrapPanel = F.wrapPanelGameList;
            ImageAndSingleTextButton currentButton;

            double buttonHeight = Global.ScreenHeight / BUTTON_HEIGHT_DIVIDER;
            double buttonWidth = Global.ScreenWidth / BUTTON_WIDTH_DIVIDER;

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\XsAndOs_Standalone\XsAndOs-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = " Tic-Tac-Toe ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/tictac.jpg"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\XsAndOs_Standalone\XsAndOs-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\LineUp4_Standalone\LineUp4-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "  Line Up 4   ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/connect4.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\LineUp4_Standalone\LineUp4-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);

            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\SimonSays_Improved\SimonSays.html"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = " Simon Says ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/simon.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\SimonSays_Improved\SimonSays.html";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }
        }

        /// <summary>
        /// Same pattern for card games: two jar games and the HTML Memory game, each only if its
        /// file exists and each wired to F's handler.
        /// </summary>
        private void BuildCardMenu(FormGameSelector F)
        {
            WrapPanel newWrapPanel = F.wrapPanelGameList;
            ImageAndSingleTextButton currentButton;

            double buttonHeight = Global.ScreenHeight / BUTTON_HEIGHT_DIVIDER;
            double buttonWidth = Global.ScreenWidth / BUTTON_WIDTH_DIVIDER;

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\Solitaire_Standalone\Solitaire-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "   Solitaire   ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/cards.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\Solitaire_Standalone\Solitaire-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\Cribbage_Standalone\Cribbage-Standalone.jar"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "   Cribbage   ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/games.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\Cribbage_Standalone\Cribbage-Standalone.jar";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }

            if (File.Exists(Global.CurrentProgramPath + @"Binaries\Games\Memory\Memory.html"))
            {
                currentButton = new ImageAndSingleTextButton();
                currentButton.Height = buttonHeight; currentButton.Width = buttonWidth;
                currentButton.Margin = new Thickness(BUTTON_MARGIN);
                currentButton.MyText = "   Memory    ";
                currentButton.MyImageSource = new BitmapImage(new Uri("pack://application:,,,/Images/memory.png"));
                currentButton.StringData = Global.CurrentProgramPath + @"Binaries\Games\Memory\Memory.html";
                currentButton.MyButtonClicked += new RoutedEventHandler(F.GenericGame_MyButtonClicked);
                newWrapPanel.Children.Add(currentButton);
            }
        }
        
        /// 
        /// EVENT HANDLERS
        /// 

        private void buttonHome_Click(object sender, RoutedEventArgs e)
        {
            // Sets the restart flag and shows and activates the main menu before hiding this
            // window; Global.ProgramUsage.Post is called last. Hiding raises IsVisibleChanged,
            // which kills any running jar game.
            Global.OkayToRestartAndUpdate = true;
            Global.MainmenuForm.Show();
            Global.MainmenuForm.Activate();
            this.Hide();

            Global.ProgramUsage.Post();
        }

        /// 
        /// GAME LAUNCHERS
        /// 

        private void RunFlashGame(string filename)
        {
            // Opens an HTML game as a local file URL in a modal FormBrowser. Usage start and
            // finish are recorded around the dialog when ConvertURLToGameUsageConstant recognises
            // the URL. A missing file opens nothing and only clears the running flag.
            FormBrowser browser = new FormBrowser(FormBrowser.BrowserState.FROM_GAMES_PAGE);
            FileInfo fileInfo = new FileInfo(filename);
            if (fileInfo.Exists)
            {
                string URL = "file:///" + fileInfo.FullName;
                browser.Navigate(URL);
                // This stays empty when the URL is not recognised, which later skips
                // RecordActivityFinish.
                string majorActivity = "";
                if (UsageConstants.GamesUsage.ConvertURLToGameUsageConstant(URL, ref majorActivity))
                {
                    Global.ProgramUsage.RecordActivityStart(
                        Global.CurrentUserData.UserID,
                        UsageRecorder.USAGE_HEADER_LABELS.GAMES,
                        majorActivity,
                        "Using");
                }

                // Lower the volume while the game is playing
                double currentVolume = SoundRecorder.GetVolume();
                // Sets the volume to a fifth of its current level. For example, a level of 50
                // becomes 10 and is set back to 50 once the dialog closes.
                SoundRecorder.SetVolume(currentVolume * 0.2);

                // Blocks until the browser closes, so the home-button handling, volume restore and
                // finish record all run afterwards.
                browser.ShowDialog();
                // When the browser was left through its home button, a sub-menu selector closes
                // and the root selector hides. In both cases the user does not return to this game
                // list.
                if (browser.HomeButtonClicked)
                {
                    if (!IsRootPanel)
                    {
                        this.Close();
                    }
                    else
                    {
                        this.Hide();
                    }
                }

                // Restore volume
                SoundRecorder.SetVolume(currentVolume);

                if (majorActivity != "")
                {
                    Global.ProgramUsage.RecordActivityFinish
                        (Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.GAMES,
                        majorActivity,
                        "Using");
                }
            }

            // Reached whether or not the file existed, so clicks are accepted again.
            m_gameIsCurrentlyRunning = false;
        }

        /// <summary>
        /// Rebuilds the path-to-argument table from scratch. Clear must come before the Adds
        /// because Hashtable.Add throws on a duplicate key. Keys are the same
        /// Global.CurrentProgramPath-based full paths the builders store in StringData. The default
        /// Hashtable comparer is case-sensitive, so a lookup must match the path exactly.
        /// </summary>
        private void GenerateJavaSecurityStringHashTable()
        {
            if (m_securityStringHashTable == null)
            {
                m_securityStringHashTable = new Hashtable();
            }

            m_securityStringHashTable.Clear();

            // SIMON SAYS
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\SimonSays_Improved\SimonSays.html", "6CBCB2BBA43C4FD0ACA37733CB042D633C98B73068FD216FAE278F456BFC3537");

            // MEMORY
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\Memory\Memory.html", "1BA23AEEB7327DD5B6F0DE81C0541A09C646A3C0960D6B5C7FA529E015D13EAA");
            

            // XsAndOs_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\XsAndOs_Standalone\XsAndOs-Standalone.jar", "20B3A381478BDDD6DE768C10D9DBBA4A26EE3AFC0B58CDCDD372B6A464C26E20");

            // WhoWhatWhere_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\WhoWhatWhere_Standalone\WhoWhatWhere-Standalone.jar", "48A693FD3C7C53AD68B34EA9AE03DDF59352BFB748C77C880807994A0D28AC31");

            // NameThatTune_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\NameThatTune_Standalone\NameThatTune-Standalone.jar", "DABC5D0F096443A747D48AA91EBB7EBB77E80BCF6136058EA1729847C8DDDD7D");

            // SimpleLifeTrivia_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\SimpleLifeTrivia_Standalone\SimpleLifeTrivia-Standalone.jar", "93C69437C41848B67CFF1C16AAE260A1D6188B19F1C0AA25D7AADE6973C7E8F7");

            // LineUp4_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\LineUp4_Standalone\LineUp4-Standalone.jar", "1F927300702C99CFEC3DE710529A3E83027250C5EADE471A114939126961E7EF");

            // Cribbage_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\Cribbage_Standalone\Cribbage-Standalone.jar", "854B4DA91A3F408B4445DF8254D598A1585479A9A67C45F6E05BFBA1972BF98C");

            // Solitaire_Standalone
            m_securityStringHashTable.Add(Global.CurrentProgramPath + @"Binaries\Games\Solitaire_Standalone\Solitaire-Standalone.jar", "BBF48458669F053A59984637449C21C1BC78502D6AE26A7550CADE6CD4E27F48");
        }

        /// <summary>
        /// Builds the table lazily on first use or when it is empty, then looks up the exact path.
        /// An unknown path yields the fixed fallback text, which is then passed as the game's
        /// argument.
        /// </summary>
        private string GenerateJavaSecurityStringFromFilename(string filename)
        {
            if ((m_securityStringHashTable == null) ||
                (m_securityStringHashTable.Count == 0))
            {
                GenerateJavaSecurityStringHashTable();
            }

            if (m_securityStringHashTable.ContainsKey(filename))
            {
                return (string)m_securityStringHashTable[filename];
            }

            return "No valid security key found!";
        }

        private void RunStandAloneJavaGame(string filename)
        {
            // Starting a .jar path relies on UseShellExecute, which defaults to true, to open the
            // file with the program associated with .jar. Any exception in launching is only
            // logged, and game clicks are taken again.
            try
            {
                Global.Log("FormGameSelector - RunStandAloneJavaGame - User has chosen to play: " + filename, true);
                FileInfo fileInfo = new FileInfo(filename);
                if (fileInfo.Exists)
                {
                    string majorActivity = "";
                    if (UsageConstants.GamesUsage.ConvertURLToGameUsageConstant(filename, ref majorActivity))
                    {
                        Global.ProgramUsage.RecordActivityStart(
                            Global.CurrentUserData.UserID,
                            UsageRecorder.USAGE_HEADER_LABELS.GAMES,
                            majorActivity,
                            "Using");
                    }
                    majorUsageTerm = majorActivity;

                    string securityString = GenerateJavaSecurityStringFromFilename(filename);

                    // Only one game process is tracked. Disposing the previous Process object
                    // frees its handle but does not end that process.
                    if (m_currentGameProcess != null)
                    {
                        m_currentGameProcess.Dispose();
                    }
                    m_currentGameProcess = new System.Diagnostics.Process();
                    // EnableRaisingEvents must be set before Start for Exited to fire. With no
                    // synchronizing object, Exited runs on a thread-pool thread, which is why the
                    // handler reaches the main menu through Dispatcher.BeginInvoke.
                    m_currentGameProcess.EnableRaisingEvents = true;
                    m_currentGameProcess.Exited += new EventHandler(currentGameProcess_Exited);
                    m_currentGameProcess.StartInfo.FileName = filename;
                    // The looked-up string becomes the game's command-line arguments.
                    m_currentGameProcess.StartInfo.Arguments = securityString;
                    m_currentGameProcess.Start();
                    // WaitForInputIdle blocks this UI thread until the new process is idle. Only
                    // then does the four-second bring-to-front timer start.
                    m_currentGameProcess.WaitForInputIdle();
                    m_bringJavaToFrontTimer.Start();

                }
                else
                {
                    // Nothing was launched, so the flag is cleared here instead of in the Exited
                    // handler.
                    m_gameIsCurrentlyRunning = false;
                }
            }
            catch (Exception)
            {
                Global.Log("FormGameSelector - RunStandAloneJavaGame - Error while trying to run: " + filename, true);
                m_gameIsCurrentlyRunning = false;
            }
        }

        /// <summary>
        /// Stops the bring-to-front timer and checks the exit code. It records the end of usage
        /// when a label was found and accepts clicks again.
        /// </summary>
        void currentGameProcess_Exited(object sender, EventArgs e)
        {
            m_bringJavaToFrontTimer.Stop();
            int exitCode = m_currentGameProcess.ExitCode;

            if (exitCode == (int)(GAME_RETURN_CODES.RETURN_TO_HOME))
            {
                // BeginInvoke queues ShowAndActivateDelegate on the main menu's dispatcher,
                // because this handler does not run on the UI thread.
                Global.MainmenuForm.Dispatcher.BeginInvoke(
                      System.Windows.Threading.DispatcherPriority.Normal,
                      new Global.NoArgDelegate(Global.MainmenuForm.ShowAndActivateDelegate));
            }

            if (majorUsageTerm != "")
            {
                Global.ProgramUsage.RecordActivityFinish
                    (Global.CurrentUserData.UserID, UsageRecorder.USAGE_HEADER_LABELS.GAMES,
                    majorUsageTerm,
                    "Using");
            }

            m_gameIsCurrentlyRunning = false;
            Global.Log("FormGameSelector - RunStandAloneJavaGame - User has finished playing: " + majorUsageTerm, true);
        }

        private void buttonPrevious_Click(object sender, RoutedEventArgs e)
        {
            // The root selector only hides, which also kills a running jar game through
            // IsVisibleChanged. A sub-menu shows Global.GamesForm and closes itself, returning
            // control to the parent's ShowDialog in ShowNewGameMenu.
            if (m_isRootPanel)
            {
                this.Hide();
            }
            else
            {
                Global.GamesForm.Show();
                this.Close();
            }
        }

        /// <summary>
        /// Exposes the latest sub-menu selector; each ShowNewGameMenu call replaces it with a new
        /// instance.
        /// </summary>
        public FormGameSelector ChildFormGame
        {
            get
            {
                return m_childFormGame;
            }
            set
            {
                m_childFormGame = value;
            }
        }
    }
}
