/*
 * A WPF user control that acts as a button with an image and two text elements, turning raw mouse
 * presses into its own bubbling routed events. An accepted press raises the repeating mouse-down
 * event at once, again on every 400 ms tick of a WinForms timer while the button is held, and
 * plays a cloned click storyboard. When that storyboard completes after the first press,
 * MyButtonClicked is raised once and the border background is restored. A second, 600 ms timer
 * gates presses, so a new press is accepted only after it ticks. Text and image updates in the
 * inner elements are re-raised as the control's own changed events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Timer = System.Windows.Forms.Timer;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for ImageAndDoubleTextButton.xaml
    /// </summary>
    [ContentProperty("MyText")]
    public partial class ImageAndDoubleTextButton : UserControl
    {
        /// <summary>
        /// Cloned from the ClickStoryboard resource. Its Completed handler is what raises
        /// MyButtonClicked, so Button_Click and the repeat tick must begin this instance.
        /// </summary>
        private Storyboard m_clickAnim;
        /// <summary>
        /// Gate checked by Button_Click. It starts false, so presses are ignored until
        /// IsVisibleChanged or the 600 ms timer sets it true.
        /// </summary>
        private bool m_buttonIsReadyForAnotherClick;
        /// <summary>
        /// Set by an accepted press and cleared by clickAnim_Completed. As a result, only the first
        /// storyboard completion after a press raises MyButtonClicked, and completions from
        /// hold-down repeats do not.
        /// </summary>
        private bool m_raiseSingleButtonDownEvent;
        private Timer m_mouseDownTimer;
        private Timer m_buttonReadyForAnotherClickTimer;

        // CONSTRUCTOR (1)
        public ImageAndDoubleTextButton()
        {
            InitializeComponent();

            // get a storyboard that we can clone. The storyboard will animate the border effect graph that you see when you click on a button.
            Storyboard tempStoryboard = FindResource("ClickStoryboard") as Storyboard;
            m_clickAnim = tempStoryboard.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

            IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndDoubleTextButton_IsVisibleChanged);

            // forms timer controls the delay between subsequent button downs for hold-down situations
            m_mouseDownTimer = new Timer();
            // For example, holding for one second gives the immediate event plus ticks at about
            // 400 and 800 ms, three repeat events in all.
            m_mouseDownTimer.Interval = 400;
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            // forms timer helps prevent two button taps too close to each other.
            m_buttonReadyForAnotherClickTimer = new Timer();
            // Because this is longer than the repeat interval, a quick second tap within 600 ms of
            // an accepted press is dropped entirely.
            m_buttonReadyForAnotherClickTimer.Interval = 600;
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

            textElementSubText.TextChanged += new TextChangedEventHandler(OnSubTextChanged);
            textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);
            imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);

            // The handler is attached with AddHandler on the control itself, so presses on the
            // inner image and text elements bubble up here as well.
            this.AddHandler(MouseDownEvent, new RoutedEventHandler(Button_Click));
            this.AddHandler(MouseUpEvent, new RoutedEventHandler(Button_Release));
        }

        public void Button_Click(object sender, RoutedEventArgs e)
        {
            // On an accepted press, the gate closes, both timers start and the first repeat event
            // fires immediately rather than waiting for the first tick.
            if (m_buttonIsReadyForAnotherClick)
            {
                m_buttonIsReadyForAnotherClick = false;
                m_raiseSingleButtonDownEvent = true;
                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();

                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(newEventArgs);
                BeginStoryboard(m_clickAnim);
            }
        }
        
        void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the timer acts as a one-shot that reopens the gate once per
            // accepted press.
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            // If the control is hidden while held, the timer stops itself instead of raising
            // events for an invisible button.
            if (IsVisible)
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(newEventArgs);
                BeginStoryboard(m_clickAnim);
            }
            else
            {
                m_mouseDownTimer.Stop();                
            }
        }

        void clickAnim_Completed(object sender, EventArgs e)
        {
            // Completions that come from repeat ticks find the flag already cleared and do nothing
            // here.
            if (m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;
                RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MyButtonClickedEvent);

                RaiseEvent(newEventArgs);
                // The pressed look from the storyboard is replaced by the hover or normal brush,
                // depending on where the pointer is now.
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
            // Release only stops the repeats. The press gate is still reopened by its own 600 ms
            // timer, not by the release.
            m_mouseDownTimer.Stop();            
        }
        
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            theBorder.Background = FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave (e);
            // Repeats also stop when the pointer leaves, because the mouse-up may then happen
            // outside the control and never reach Button_Release.
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }

        void ImageAndDoubleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any visibility change, shown or hidden, reopens the gate, cancels a running
            // hold-down repeat and resets the background.
            m_buttonIsReadyForAnotherClick = true;
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }
        
        //----------------Dependency properties--------------------
        //-MyText
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string), typeof(ImageAndDoubleTextButton));

        /// <summary>
        /// Content property of the control (see the ContentProperty attribute), so text written
        /// between the control's tags in XAML is assigned here.
        /// </summary>
        public string MyText
        {
            get { return (string)GetValue(MyTextProperty); }
            set { SetValue(MyTextProperty, value); }
        }

        //-MySubText
        public static readonly DependencyProperty MySubTextProperty = DependencyProperty.Register("MySubText", typeof(string), typeof(ImageAndDoubleTextButton));

        public string MySubText
        {
            get { return (string)GetValue(MySubTextProperty); }
            set { SetValue(MySubTextProperty, value); }
        }

        //-MyImageSource
        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageAndDoubleTextButton));

        public ImageSource MyImageSource
        {
            get { return (ImageSource)GetValue(MyImageSourceProperty); }
            set { SetValue(MyImageSourceProperty, value); }
        }

        //-----Routed Event Handlers -------------

        //MyTextChangedEvent
        public event RoutedEventHandler MyTextChanged
        {
            add { this.AddHandler(MyTextChangedEvent, value); }
            remove { this.RemoveHandler(MyTextChangedEvent, value); }
        }

        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The inner TextChanged is marked handled so that only the control's own MyTextChanged
            // event continues up the tree.
            e.Handled = true;
            RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MyTextChangedEvent);

            RaiseEvent(newEventArgs);
        }

        //MySubTextChangedEvent
        public event RoutedEventHandler MySubTextChanged
        {
            add { this.AddHandler(MySubTextChangedEvent, value); }
            remove { this.RemoveHandler(MySubTextChangedEvent, value); }
        }

        public static readonly RoutedEvent MySubTextChangedEvent = EventManager.RegisterRoutedEvent("MySubTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));

        private void OnSubTextChanged(object sender, TextChangedEventArgs e)
        {
            // Same pattern as OnTextChanged, applied to the sub-text element and re-raised as
            // MySubTextChanged.
            e.Handled = true;
            RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MySubTextChangedEvent);

            RaiseEvent(newEventArgs);
        }

        //MyImageSourceChangedEvent
        public event RoutedEventHandler MyImageSourceChanged
        {
            add { this.AddHandler(MyImageSourceChangedEvent, value); }
            remove { this.RemoveHandler(MyImageSourceChangedEvent, value); }
        }

        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));

        /// <summary>
        /// TargetUpdated is a binding event, so this handler runs only when a binding on the image
        /// pushes a new value and has NotifyOnTargetUpdated enabled.
        /// </summary>
        private void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs newEventArgs = new RoutedEventArgs(ImageAndDoubleTextButton.MyImageSourceChangedEvent);

            RaiseEvent(newEventArgs);
        }
        
        //MyButtonClickedEvent
        public event RoutedEventHandler MyButtonClicked
        {
            add { this.AddHandler(MyButtonClickedEvent, value); }
            remove { this.RemoveHandler(MyButtonClickedEvent, value); }
        }

        /// <summary>
        /// Raised once per accepted press, from clickAnim_Completed after the click animation
        /// finishes, not at mouse-down time.
        /// </summary>
        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));

        //MyButtonMouseDownThatRepeatsWhenHeldDown
        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown
        {
            add { this.AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
            remove { this.RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
        }

        /// <summary>
        /// Raised by Button_Click on an accepted press and then by every repeat tick while the
        /// button stays held, visible and under the pointer.
        /// </summary>
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));

        //MyButtonMouseDown
        public event RoutedEventHandler MyButtonMouseDown
        {
            add { this.AddHandler(MyButtonMouseDownEvent, value); }
            remove { this.RemoveHandler(MyButtonMouseDownEvent, value); }
        }

        public static readonly RoutedEvent MyButtonMouseDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndDoubleTextButton));
    }

}
