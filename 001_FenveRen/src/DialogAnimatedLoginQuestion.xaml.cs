/*
 * Shows a maximized prompt that can display a question and speak text when it loads. It closes on
 * a key press, a click or a keyboard button, and stores the pressed key's name in the static
 * Answer. Every constructor except the width-only one first runs the parameterless constructor.
 * That constructor starts a two-second timer that shuts the program down once input has been idle
 * for over 120 seconds. The content constructors differ in what they place in gridUserControl and
 * how they split the layout rows, and each records itself in TheForm. Clicking the Viewbox asks
 * for confirmation before quitting the program.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Web;
using FenveRen.Keyboards;
using System.Speech.Synthesis;

using System.Security.Cryptography;
using System.Management;
using System.Windows.Threading;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for DialogAnimatedLoginQuestion.xaml
    /// </summary>
    public partial class DialogAnimatedLoginQuestion : Window
    {
        /// <summary>
        /// This is static, so the last recorded key carries across instances. No constructor resets
        /// it, so a dialog closed by mouse leaves the previous value in place.
        /// </summary>
        static string m_answer = "";
        /// <summary>
        /// Holds the most recent instance built by one of the three content constructors; the
        /// width-only constructor leaves it unchanged.
        /// </summary>
        public static DialogAnimatedLoginQuestion TheForm = null;
        public System.Windows.Forms.Timer m_CloseWindowTimer;
        private string m_textToSpeak="";

        public DialogAnimatedLoginQuestion()
        {
            // A WinForms timer raises Tick on the thread that created it. The 2000 ms interval
            // means idleness past the limit is noticed within about two seconds.
            m_CloseWindowTimer = new System.Windows.Forms.Timer();
            m_CloseWindowTimer.Tick += new EventHandler(m_CloseWindowTimer_Tick);
            m_CloseWindowTimer.Interval = 2000;
            m_CloseWindowTimer.Start();
        }

        /// <summary>
        /// The user text grid spans all four rows here. This is the only constructor that closes
        /// the window on MouseUp.
        /// </summary>
        public DialogAnimatedLoginQuestion(string textToDisplay, int initialDelayBeforeTextScrollingSeconds, string textToSpeak, int textPixelWidth)
            : this()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(DialogAnimatedLoginQuestion_IsVisibleChanged);

            borderText.Width = textPixelWidth;

            this.KeyDown += new KeyEventHandler(DialogAnimatedLoginQuestion_KeyDown);
            this.MouseUp += new MouseButtonEventHandler(DialogAnimatedLoginQuestion_MouseUp);
            TheForm = this;

            Grid.SetRowSpan(gridUserText, 4);

            m_textToSpeak = textToSpeak;

            this.Loaded += new RoutedEventHandler(DialogAnimatedLoginQuestion_Loaded);

            // A null question hides the text border entirely, while an empty string keeps an empty
            // border visible.
            if (textToDisplay == null)
            {
                borderText.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                textBoxQuestion.Text = textToDisplay;
            }        
        }

        public DialogAnimatedLoginQuestion(Grid gridControlToDisplay, string textToDisplay, double initialDelayBeforeTextScrollingSeconds, string textToSpeak, int textPixelWidth)
            : this()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(DialogAnimatedLoginQuestion_IsVisibleChanged);

            this.KeyDown += new KeyEventHandler(DialogAnimatedLoginQuestion_KeyDown);


            // Clicks close the dialog only when nothing is hosted; with a grid present, clicking
            // it does not dismiss the window.
            if (gridControlToDisplay == null)
            {
                this.MouseDown += new MouseButtonEventHandler(DialogAnimatedLoginQuestion_MouseDown);
            }

            TheForm = this;

            if (gridControlToDisplay != null)
            {
                gridUserControl.Children.Add(gridControlToDisplay);
            }

            m_textToSpeak = textToSpeak;

            if (textToDisplay == null)
            {
                borderText.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                textBoxQuestion.Text = textToDisplay;
            }

            borderText.Width = textPixelWidth;

            this.Loaded += new RoutedEventHandler(DialogAnimatedLoginQuestion_Loaded);
        }

        /// <summary>
        /// Question text takes row 0, weighted 4*, at 50-point size. The hosted grid and keyboard
        /// share rows 1 to 3, and a press on the keyboard's repeating button closes the dialog.
        /// </summary>
        public DialogAnimatedLoginQuestion(AbstractKeyboard keyb, Grid G, string textToDisplay, double initialDelayBeforeTextScrollingSeconds, string textToSpeak, int textPixelWidth)
            : this()
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;
            borderText.Width = textPixelWidth;

            Grid.SetRowSpan(gridUserText, 1);

            Grid.SetRow(gridUserControl, 1);
            Grid.SetRowSpan(gridUserControl, 3);

            mainGrid.RowDefinitions[0].Height = new GridLength(4, GridUnitType.Star);
            textBoxQuestion.FontSize = 50;

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(DialogAnimatedLoginQuestion_IsVisibleChanged);

            this.KeyDown += new KeyEventHandler(DialogAnimatedLoginQuestion_KeyDown);

            if (keyb != null)
            {
                keyb.MyButtonMouseDownThatRepeatsWhenHeldDown2 += new RoutedEventHandler(keyb_MyButtonMouseDownThatRepeatsWhenHeldDown2);
            }

            m_textToSpeak = textToSpeak;

            if (G != null)
            {
                gridUserControl.Children.Add(G);
            }

            // The keyboard is added after G, so where the two overlap the keyboard is drawn on
            // top.
            if (keyb != null)
            {
                gridUserControl.Children.Add(keyb);
            }

            if (textToDisplay == null)
            {
                borderText.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                textBoxQuestion.Text = textToDisplay;
            }

            TheForm = this;
            this.Loaded += new RoutedEventHandler(DialogAnimatedLoginQuestion_Loaded);
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so no idle timer is created
        /// and m_CloseWindowTimer stays null. No key, mouse or Loaded handlers are attached either.
        /// </summary>
        public DialogAnimatedLoginQuestion(int textPixelWidth)
        {
            InitializeComponent();
            this.WindowState = System.Windows.WindowState.Maximized;

            borderText.Visibility = System.Windows.Visibility.Hidden;
        }

        private void DialogAnimatedLoginQuestion_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // The null check covers the width-only constructor. Stopping the timer keeps the idle
            // check from shutting the program down after this dialog is gone.
            if (m_CloseWindowTimer != null)
            {
                m_CloseWindowTimer.Stop();
            }

            // Blocks the calling thread for half a second after the window closes.
            Thread.Sleep(500);
        }

        void DialogAnimatedLoginQuestion_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        // Restart the program if the user has been idle for over 2 minutes.
        void m_CloseWindowTimer_Tick(object sender, EventArgs e)
        {
            int secondsSinceLastInput = Tools.GetSecondsSinceLastInput();

            // 8/19/2016 Check to see if we have been idle for over 2 minutes, something bad must have happened, so shut down unexpectedly.
            if (secondsSinceLastInput > 120)
            {
                Global.Log("User was idle too long at a login dialog, so restarting...");
                Global.ShutDown(false, false);
            }
        }

        void keyb_MyButtonMouseDownThatRepeatsWhenHeldDown2(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DialogAnimatedLoginQuestion_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Q requests shutdown and still reaches the last check, because Q is not a Ctrl
            // key, so Answer becomes "Q" and Close runs.
            if (e.Key == Key.Q && (Keyboard.Modifiers == ModifierKeys.Control))
            {
                Global.ShutDown(true, true);
            }

            // Ctrl+` opens the debug form and leaves the dialog open, because Oem3 is excluded
            // below.
            if (e.Key == Key.Oem3 && (Keyboard.Modifiers == ModifierKeys.Control))
            {
                Global.DebugForm.Show();
            }

            // Pressing Ctrl alone or Oem3 alone never closes the dialog. Any other key, for
            // example A, sets Answer to "A" and closes it, whatever modifiers are held.
            if (e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl && e.Key != Key.Oem3)
            {
                m_answer = e.Key.ToString();
                Close();
            }
        }

        void DialogAnimatedLoginQuestion_Loaded(object sender, RoutedEventArgs e)
        {
            // Null or empty text stays silent. Otherwise any speech already running is cancelled
            // before the new text starts.
            if (m_textToSpeak != null && m_textToSpeak.Length>0)
            {
                Global.SpeakCancelCurrentlySpeaking();
                Global.Speak(m_textToSpeak, false);
            }
        }

        void DialogAnimatedLoginQuestion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Callers read this after the dialog closes to learn which key ended it. It stays empty
        /// until the first key is recorded in the process.
        /// </summary>
        public static string Answer
        {
            get { return m_answer; }
            set { m_answer = value; }
        }

        private void Viewbox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the bubbling MouseDown as handled keeps the window-level MouseDown handler,
            // where attached, from closing the dialog behind the prompt.
            e.Handled = true;
            DialogPrompt d = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "Are you sure you want to quit FenveRen?");
            d.ShowDialog();
            // Pumps pending WinForms messages after the modal prompt returns, before its answer is
            // acted on.
            System.Windows.Forms.Application.DoEvents();
            if (d.AnswerToPromptIsYes)
            {
                Global.Log("USERCMD: User clicked the ShutDown icon in the multi-user login screen.");
                Global.ShutDown(true, true);
            }
        }
    }
}
