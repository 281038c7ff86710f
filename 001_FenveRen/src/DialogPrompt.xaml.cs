/*
 * Shows a maximized prompt with an image and question text, and records a yes or no answer when a
 * button is clicked or Y or N is pressed, then closes. Each constructor loads the XAML, fills in
 * the content, maximizes the window and starts a ten-second timer that pulls the window forward;
 * closing the window stops that timer. One constructor can speak the question before the window
 * appears. On the first render, the button with the shorter label is widened to match the other.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


using System.Windows.Threading;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for DialogPrompt.xaml
    /// </summary>
    /// 

    public partial class DialogPrompt : System.Windows.Window
    {
        /// <summary>
        /// Defaults to false, so closing the window without either button reads as a no unless the
        /// setter was used.
        /// </summary>
        private bool m_Answer;

        //m_bringDialogToFrontInCaseUserClickedAway has a timer in it to call Topmost=true then Topmost=false every 10 seconds to bring the dialog
        //to front in case the user did anything with the task bar or whatnot. All that was required to bring this dialog back was coming here
        //and reinitializing Topmost to true then false.
        private System.Windows.Forms.Timer m_bringDialogToFrontInCaseUserClickedAway;

        /// <summary>
        /// Ensures the button widths are matched only once, on the first render pass.
        /// </summary>
        private bool m_buttonSizesMatched;

        public bool AnswerToPromptIsYes
        {
            get { return m_Answer; }
            set { m_Answer = value;  }
        }

        /// <summary>
        /// Unlike the other constructors, this one does not hook KeyDown, so only the buttons can
        /// answer.
        /// </summary>
        public DialogPrompt()
        {
            InitializeComponent();

            this.WindowState = System.Windows.WindowState.Maximized;

            InitTimer();
        }

        public DialogPrompt(BitmapImage B, string text)
        {
            InitializeComponent();

            this.imageDisplayImage.Source = B;
            textQuestion.Text = text;

            this.KeyDown += DialogPrompt_KeyDown;

            this.WindowState = System.Windows.WindowState.Maximized;

            InitTimer();
        }
        private void InitTimer()
        {
            m_bringDialogToFrontInCaseUserClickedAway = new System.Windows.Forms.Timer();
            m_bringDialogToFrontInCaseUserClickedAway.Tick += new EventHandler(m_bringDialogToFrontInCaseUserClickedAway_Tick);
            m_bringDialogToFrontInCaseUserClickedAway.Interval = 10000;
            m_bringDialogToFrontInCaseUserClickedAway.Start();
        }
        private void m_bringDialogToFrontInCaseUserClickedAway_Tick(object sender, EventArgs e)
        {
            Topmost = true;
            Topmost = false;
        }

        public DialogPrompt(BitmapImage B, string text, 
                            string yesButtonText,
                            string noButtonText)
        {
            InitializeComponent();

            this.imageDisplayImage.Source = B;
            textQuestion.Text = text;
            
            buttonYes.MyText = yesButtonText;
            buttonNo.MyText = noButtonText;
           
            this.KeyDown += DialogPrompt_KeyDown;

            this.WindowState = System.Windows.WindowState.Maximized;

            InitTimer();
        }

        public DialogPrompt(System.Windows.Media.Imaging.BitmapImage B, string text,
                        string yesButtonText,
                        string noButtonText, bool bSpeakText)
        {
            //only difference, this one is initialized as speak so we make sure the dialog screen speaks first, b4 the blocking prompt!!!
            InitializeComponent();

            this.imageDisplayImage.Source = B;
            textQuestion.Text = text;

            buttonYes.MyText = yesButtonText;
            buttonNo.MyText = noButtonText;

            // Any speech already playing is cancelled first so the question starts at once, before
            // the window is shown.
            if (bSpeakText == true)
            {
                Global.SpeakCancelCurrentlySpeaking();
                Global.Speak(text, false);
            }

            this.KeyDown += DialogPrompt_KeyDown;

            this.WindowState = System.Windows.WindowState.Maximized;

            InitTimer();
        }

        void DialogPrompt_KeyDown(object sender, KeyEventArgs e)
        {
            // All keys other than Y and N are ignored. Throwaway sender and args are passed
            // because the click handlers never read them.
            if (e.Key == Key.Y)
            {
                buttonYes_Click(new System.Object(), new System.Windows.RoutedEventArgs());
            }
            else if (e.Key == Key.N)
            {
                buttonNo_Click(new System.Object(), new System.Windows.RoutedEventArgs());
            }
        }

        private void buttonYes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_Answer = true;
            this.Close();
        }

        private void buttonNo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_Answer = false;
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stopping the timer here keeps it from toggling Topmost on the window after it has
            // closed.
            m_bringDialogToFrontInCaseUserClickedAway.Stop();
            base.OnClosed(e);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if ( m_buttonSizesMatched == false)
            {
                // Label length stands in for rendered width. For example, with "OK" (2) and
                // "Cancel" (6), the else branch sets the Yes button's MinWidth to the No button's
                // ActualWidth. Equal lengths also take the else branch.
                if (this.buttonYes.MyText.Length > this.buttonNo.MyText.Length)
                {
                    this.buttonNo.MinWidth = this.buttonYes.ActualWidth;
                }
                else
                {
                    this.buttonYes.MinWidth = this.buttonNo.ActualWidth;
                }

                m_buttonSizesMatched = true;
            }
        }

    }

}
