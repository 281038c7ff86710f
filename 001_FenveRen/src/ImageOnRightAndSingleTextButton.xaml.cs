/*
 * Implements a WPF user control that shows text with an image and acts as a button that repeats
 * while held and throttles clicks. A mouse press is accepted only while
 * m_buttonIsReadyForAnotherClick is true. An accepted press raises
 * MyButtonMouseDownThatRepeatsWhenHeldDown at once, plays a cloned click storyboard, and starts
 * two Windows Forms timers: one repeats the press event every 400 ms while the button is held, and
 * the other re-enables presses after 600 ms. When the storyboard completes after a press,
 * MyButtonClicked is raised once and the border brush is restored. Text and image updates from the
 * inner elements are swallowed and re-raised as this control's own routed events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Timer = System.Windows.Forms.Timer;
using System.Windows.Markup;


namespace FenveRen
{
    [ContentProperty("MyText")]
    public partial class ImageOnRightAndSingleTextButton : UserControl
    {
        #region Button Properties

        /// <summary>
        /// Per-instance copy of the ClickStoryboard resource. Its Completed handler delivers the
        /// single click event.
        /// </summary>
        private Storyboard m_clickAnim;
        
        /// <summary>
        /// Gate for new presses. An accepted press clears it, and it is set again by the 600 ms
        /// timer or by any visibility change. It starts false, so presses are ignored until one of
        /// those has happened.
        /// </summary>
        bool m_buttonIsReadyForAnotherClick;
        
        /// <summary>
        /// Set on an accepted press and cleared when the storyboard completes. The hold timer
        /// replays the storyboard, but those replays therefore raise no further click events.
        /// </summary>
        bool m_raiseSingleButtonDownEvent;

        /// <summary>
        /// Ticks every 400 ms after an accepted press. Mouse up, mouse leave, a visibility change,
        /// or a tick while hidden stops it.
        /// </summary>
        Timer m_mouseDownTimer;

        /// <summary>
        /// Acts as a one-shot timer: its first tick stops it and reopens the press gate.
        /// </summary>
        Timer m_buttonReadyForAnotherClickTimer;

        #endregion
        #region dependency properties

        /// <summary>
        /// Registered without metadata, so a change runs no callback here. Change notification
        /// comes from the inner text element instead.
        /// </summary>
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string), typeof(ImageOnRightAndSingleTextButton));
        public string MyText
        {
            get { return (string)GetValue(MyTextProperty); }
            set { SetValue(MyTextProperty, value); }
        }

        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageOnRightAndSingleTextButton));
        public ImageSource MyImageSource
        {
            get { return (ImageSource)GetValue(MyImageSourceProperty); }
            set { SetValue(MyImageSourceProperty, value); }
        }

        #endregion
        #region routed events

        public event RoutedEventHandler MyTextChanged
        {
            add { this.AddHandler(MyTextChangedEvent, value); }
            remove { this.RemoveHandler(MyTextChangedEvent, value); }
        }
        public event RoutedEventHandler MyImageSourceChanged
        {
            add { this.AddHandler(MyImageSourceChangedEvent, value); }
            remove { this.RemoveHandler(MyImageSourceChangedEvent, value); }
        }
        public event RoutedEventHandler MyButtonClicked
        {
            add { this.AddHandler(MyButtonClickedEvent, value); }
            remove { this.RemoveHandler(MyButtonClickedEvent, value); }
        }
        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown
        {
            add { this.AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
            remove { this.RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
        }

        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButton));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButton));
        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButton));
        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButton));

        #endregion

        public ImageOnRightAndSingleTextButton()
        {
            InitializeComponent();

            Storyboard clickAnim = this.FindResource("ClickStoryboard") as Storyboard;
            // Cloning gives each control its own storyboard, so the Completed handler below
            // belongs to this instance and not to the shared resource.
            m_clickAnim = clickAnim.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            // Windows Forms timers raise Tick on the creating thread's message loop, so both tick
            // handlers run on the UI thread and can touch elements directly.
            m_mouseDownTimer = new Timer();
            m_mouseDownTimer.Interval = 400;
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            m_buttonReadyForAnotherClickTimer = new Timer();
            m_buttonReadyForAnotherClickTimer.Interval = 600;
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);


            textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);

            // TargetUpdated is raised when a binding transfers a value into the image, and that is
            // the moment MyImageSourceChanged is re-raised.
            this.imageImageToDisplay.TargetUpdated += new EventHandler<System.Windows.Data.DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);


  			// Registered through AddHandler on the routed mouse events, so presses and releases
  			// over any child element reach these handlers.
  			this.AddHandler(Control.MouseDownEvent, new RoutedEventHandler(Button_Click));
	  		this.AddHandler(Control.MouseUpEvent, new RoutedEventHandler(Button_Release));

        }

        public void Button_Click(object sender, RoutedEventArgs e)
        {
            // Example: a press held for one second raises the repeat event at 0, 400 and 800 ms,
            // and raises MyButtonClicked once after the first storyboard run completes. A new
            // press is accepted only from 600 ms on.
            if (m_buttonIsReadyForAnotherClick)
            {
                m_buttonIsReadyForAnotherClick = false;
                // raises the single button click event after the ClickStoryboard is complete

                m_raiseSingleButtonDownEvent = true;

                m_mouseDownTimer.Start();

                m_buttonReadyForAnotherClickTimer.Start();

                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageOnRightAndSingleTextButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                this.RaiseEvent(newEventArgs);
                this.BeginStoryboard(m_clickAnim);
            }

        }

        void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            // A hidden control stops repeating on its next tick, even if the button was never
            // released.
            if (this.IsVisible)
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageOnRightAndSingleTextButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                this.RaiseEvent(newEventArgs);
                this.BeginStoryboard(m_clickAnim);
            }
            else
            {
                m_mouseDownTimer.Stop();
            }
        }

        private void clickAnim_Completed(object sender, EventArgs e)
        {
            if (m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;

                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageOnRightAndSingleTextButton.MyButtonClickedEvent);
                this.RaiseEvent(newEventArgs);

                // Picks the brush that matches the current hover state, using the same resources
                // that OnMouseEnter and OnMouseLeave set.
                if (this.IsMouseOver)
                {
                    theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
                }
                else
                {
                    theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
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
            theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;

        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving the control while the button is held stops the repeat timer, just as a
            // release would.
            m_mouseDownTimer.Stop();


            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }

        /// <summary>
        /// Runs when the control is shown and when it is hidden. Each time it reopens the press
        /// gate, stops repeating and resets the border brush.
        /// </summary>
        private void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // fix-up all our controls when we're shown, (in case we are)...
            this.m_buttonIsReadyForAnotherClick = true;
            this.m_mouseDownTimer.Stop();

            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            e.Handled = true;  //  If false, then our child objects could potentially raise parent events about controls that we don't want to (i.e., textbox events...)

            RoutedEventArgs newEventArgs = new RoutedEventArgs(MyTextChangedEvent);
            this.RaiseEvent(newEventArgs);
        }

        private void imageImageToDisplay_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            // Marked handled so the inner binding event goes no further, and only the control's
            // own event is seen outside.
            e.Handled = true;

            RoutedEventArgs newEventArgs = new RoutedEventArgs(MyImageSourceChangedEvent);
            this.RaiseEvent(newEventArgs);
        }
    }
}
