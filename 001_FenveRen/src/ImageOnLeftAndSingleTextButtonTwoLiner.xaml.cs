using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace FenveRen
{
    [ContentProperty("MyText")]
    public partial class ImageOnLeftAndSingleTextButtonTwoLiner : UserControl
    {
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyTextProperty2 = DependencyProperty.Register("MyText2", typeof(string), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        Storyboard m_clickAnim;

        /// <summary>
        /// Starts false, so presses are ignored until IsVisibleChanged fires or the ready timer
        /// ticks. Only an accepted press starts that timer, so in practice the first visibility
        /// change is what enables the button.
        /// </summary>
        bool m_buttonIsReadyForAnotherClick = false;   // This is so the click anime can finish.
        /// <summary>
        /// Set by each accepted press and cleared by the first animation completion after it, so
        /// one press raises MyButtonClicked once however many repeats follow.
        /// </summary>
        bool m_raiseSingleButtonDownEvent = false;     // This prevents sending multiple "clicks" at once.
        /// <summary>
        /// Windows Forms timers tick on the thread that created them, here the UI thread, so the
        /// tick handlers can touch WPF elements directly.
        /// </summary>
        System.Windows.Forms.Timer m_mouseDownTimer;
        System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer;    // Make sure the button someone just clicked is fully down again!


        public ImageOnLeftAndSingleTextButtonTwoLiner()
        {
            this.InitializeComponent();
            // Get a "clone" of our animation in the xaml file so we can "run" it every time someone clicks us.
            Storyboard sb = FindResource("ClickStoryboard") as Storyboard;
            // The copy belongs to this instance, so attaching Completed and restarting it leave
            // the shared resource alone.
            m_clickAnim = sb.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

            // We need to tell the button to stop doing what it's doing if they hide us.
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            // When the mouse down event happens, start raising the event on an interval.
            m_mouseDownTimer = new System.Windows.Forms.Timer();
            // Worked timing: a press at 0 ms raises the held-down event. The 100 ms auto-reversed
            // animation ends at 200 ms and raises MyButtonClicked. While the button is held,
            // repeats follow at 400, 800 and 1200 ms. Keeping this interval above 200 ms lets the
            // click event go out before the first repeat restarts the animation.
            m_mouseDownTimer.Interval = 400;
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            // Set up the timer to make sure the button down is acting normal first.
            m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
            // An accepted press blocks further presses for 600 ms, so at most one press is
            // accepted every 0.6 s; this timer keeps running after release.
            m_buttonReadyForAnotherClickTimer.Interval = 600;
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

            textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);    // Make actual text changed notification roll up the wpf chain.
            textElementButtonText2.TextChanged += new TextChangedEventHandler(OnTextChanged2); 

            imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);

            // Hook our mouse events up so the user can treat us like a true button.
            AddHandler(Button.MouseDownEvent, new RoutedEventHandler(Button_Click));
            // Release stops only the repeats; no mouse capture is taken, so a release outside the
            // control never reaches this handler.
            AddHandler(Button.MouseUpEvent, new RoutedEventHandler(Button_Release));
        }

        #region Private Methods for mouse over/leave/clicked

        private void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // If we just became "invisible" when we were doing stuff, reset the button to "click like a button".
            m_buttonIsReadyForAnotherClick = true;
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }

        public void Button_Click(object sender, RoutedEventArgs e)
        {
            // When they click the button:
            // * Start the mouse down timer to make the button "repeat" being clicked if they hold their mouse still.
            // * Start the button "is ready for another click" timer so the click animation has time to finish.
            // * Then start the click animation.

            if (m_buttonIsReadyForAnotherClick)
            {
                m_buttonIsReadyForAnotherClick = false;
                m_raiseSingleButtonDownEvent = true;
                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();

                RoutedEventArgs arg = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(arg);

                // The held-down event goes out at once, before the animation starts;
                // MyButtonClicked waits for the animation to finish.
                BeginStoryboard(m_clickAnim);
            }
        }
        private void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            // Stopped on its first tick, so it ticks once per accepted press.
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        private void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            // This is how we repeat the event if they hold the mouse down still.
            if (IsVisible)
            {
                RoutedEventArgs arg = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(arg);

                BeginStoryboard(m_clickAnim);
            }
            else
            {
                m_mouseDownTimer.Stop();
            }
        }

        void clickAnim_Completed(object sender, EventArgs e)
        {
            // This gets fired when our click animation is done, so at the end here we
            // fire our "single button click" event so the rest of the app knows they clicked us.
            if (m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;

                RoutedEventArgs arg = new RoutedEventArgs(MyButtonClickedEvent);
                RaiseEvent(arg);

                // After the click the background follows the current pointer position rather than
                // the state at press time.
                if (IsMouseOver)
                {
                    theBorder.Background = FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
                }
                else
                {
                    theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
                }
            }
        }

        public void Button_Release(object sender, RoutedEventArgs e)
        {
            m_mouseDownTimer.Stop();
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            theBorder.Background = FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving ends the repeats, since the release may land elsewhere and never be seen
            // here.
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }
        #endregion

        #region Public Properties
        // Our xaml binds text here.
        public string MyText
        {
            get { return (string)GetValue(MyTextProperty); }
            set { SetValue(MyTextProperty, value); }
        }

        public string MyText2
        {
            get { return (string)GetValue(MyTextProperty2); }
            set { SetValue(MyTextProperty2, value); }
        }

        public ImageSource MyImageSource
        {
            get { return (ImageSource)GetValue(MyImageSourceProperty); }
            set { SetValue(MyImageSourceProperty, value); }
        }
        #endregion

        #region Chained Events
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Marking the inner TextBox event handled keeps its TextChanged from bubbling to
            // ancestors, so outside code sees only MyTextChanged.
            e.Handled = true;   // This was a horrible bug issue.
            RoutedEventArgs arg = new RoutedEventArgs(MyTextChangedEvent);
            RaiseEvent(arg);
        }

        private void OnTextChanged2(object sender, TextChangedEventArgs e)
        {
            // Same as above; ancestors see only MyTextChanged2.
            e.Handled = true;   // This was a horrible bug issue.
            RoutedEventArgs arg = new RoutedEventArgs(MyTextChangedEvent2);
            RaiseEvent(arg);
        }

        private void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            e.Handled = true;   // This is to be like the above - don't let the event go any further in the WPF chain.
            RoutedEventArgs arg = new RoutedEventArgs(MyImageSourceChangedEvent);
            RaiseEvent(arg);
        }
        #endregion

        #region Public Events
        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent2 = EventManager.RegisterRoutedEvent("MyTextChanged2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButtonTwoLiner));

        // This is what the users of our button can use to get notified when they click us.
        // Since we have a repeating button too, we have to have it's own event, since
        // we won't know how long they wanted to hold the button down for.
        public event RoutedEventHandler MyTextChanged
        {
            add { AddHandler(MyTextChangedEvent, value); }
            remove { RemoveHandler(MyTextChangedEvent, value); }
        }

        public event RoutedEventHandler MyTextChanged2
        {
            add { AddHandler(MyTextChangedEvent2, value); }
            remove { RemoveHandler(MyTextChangedEvent2, value); }
        }

        public event RoutedEventHandler MyImageSourceChanged
        {
            add { AddHandler(MyImageSourceChangedEvent, value); }
            remove { RemoveHandler(MyImageSourceChangedEvent, value); }
        }

        public event RoutedEventHandler MyButtonClicked
        {
            add { AddHandler(MyButtonClickedEvent, value); }
            remove { RemoveHandler(MyButtonClickedEvent, value); }
        }

        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown
        {
            add { AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
            remove { RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
        }
        #endregion
    }
}
