/*
 * A WPF user control that shows two bound text values and turns mouse presses into routed events.
 * An accepted press at once raises the repeating event and starts the click animation. A 400 ms
 * timer then re-raises that event while the button stays held and visible, and a 600 ms timer
 * blocks new presses until it ticks. When the animation completes after an accepted press,
 * MyButtonClicked is raised once and the border brush is restored. Release, mouse leave and
 * visibility changes stop the repeat timer, and a visibility change also re-arms the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for TextButtonTwoLiner.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty("MyText")]
    public partial class TextButtonTwoLiner : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A clone of the "ClickStoryboard" resource, so the Completed handler attached in the
        /// constructor belongs to this instance's own copy.
        /// </summary>
        Storyboard m_clickAnim;
        /// <summary>
        /// Gate for new presses. It starts false and first becomes true in the visibility-change
        /// handler, so presses are ignored until then. It is cleared on each accepted press and set
        /// again by the 600 ms timer.
        /// </summary>
        bool m_buttonIsReadyForAnotherClick;
        /// <summary>
        /// Set only by an accepted press, so MyButtonClicked fires once per press even though
        /// repeat ticks replay the same animation.
        /// </summary>
        bool m_raiseSingleButtonDownEvent;

        /// <summary>
        /// Windows Forms timers raise Tick on the thread that created them, so the tick handlers
        /// can touch this control directly.
        /// </summary>
        System.Windows.Forms.Timer m_mouseDownTimer;
        System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer;

        #region Properties
        /// <summary>
        /// MyText is the control's content property, so text placed between the element's tags in
        /// XAML sets it.
        /// </summary>
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register(
            "MyText", typeof(string), typeof(TextButtonTwoLiner));

        public string MyText
        {
            get { return (string)GetValue(MyTextProperty);}
            set { SetValue(MyTextProperty, value); }
        }

        public static readonly DependencyProperty MyTextProperty2 = DependencyProperty.Register(
            "MyText2", typeof(string), typeof(TextButtonTwoLiner));

        public string MyText2
        {
            get { return (string)GetValue(MyTextProperty2); }
            set { SetValue(MyTextProperty2, value); }
        }

        /// <summary>
        /// All four events bubble, so a parent element can handle them for any button inside it.
        /// </summary>
        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent(
            "MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextButtonTwoLiner));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent(
            "MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent(
            "MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent2 = EventManager.RegisterRoutedEvent(
            "MyTextChanged2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextButtonTwoLiner));


        /// <summary>
        /// A free string a caller can attach to the button. The control stores and returns it
        /// unchanged.
        /// </summary>
        string m_stringData;

        // Provide CLR accessors for the event so that one can add or remove handlers programmatically.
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

        public string StringData
        {
            get
            {
                return m_stringData;
            }
            set
            {
                m_stringData = value;
            }
        }
        #endregion

        /// <summary>
        /// FindResource throws if "ClickStoryboard" is not found, so the control's resources must
        /// define it.
        /// </summary>
        public TextButtonTwoLiner()
        {
            InitializeComponent();
            Storyboard temp = this.FindResource("ClickStoryboard") as Storyboard;
            m_clickAnim = temp.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            m_mouseDownTimer = new System.Windows.Forms.Timer();
            m_mouseDownTimer.Interval = 400; // 400 milliseconds
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);
            m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
            m_buttonReadyForAnotherClickTimer.Interval = 600; // 600 milliseconds, a little more than 0.5 secs.

            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

            // I could not get this to fire from OnMouseDown because of how the events propagate, so instead I get it here in the AddHandler.
            this.AddHandler(UIElement.MouseDownEvent, new RoutedEventHandler(Button_Click));
            this.AddHandler(UIElement.MouseUpEvent, new RoutedEventHandler(Button_Release));

        }

        /// <summary>
        /// Trace for a held press: the event is raised at 0 ms, then again at 400, 800 and so on
        /// until release. Any new press before 600 ms is ignored entirely, because the gate stays
        /// closed until the second timer ticks.
        /// </summary>
        public void Button_Click(object sender, RoutedEventArgs e)
        {
            if (m_buttonIsReadyForAnotherClick)
            {
                m_buttonIsReadyForAnotherClick = false;
                m_raiseSingleButtonDownEvent = true;
                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();
                RoutedEventArgs cargs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);

                this.RaiseEvent(cargs);

                this.BeginStoryboard(m_clickAnim);
            }
        }

        /// <summary>
        /// Stopping here makes this timer one-shot, re-arming the button once per accepted press.
        /// </summary>
        private void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        /// <summary>
        /// Fires every 400 ms while running. If the button has been hidden, it stops instead of
        /// raising events.
        /// </summary>
        private void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                RoutedEventArgs cargs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);

                this.RaiseEvent(cargs);
                this.BeginStoryboard(m_clickAnim);
            }
            else
                m_mouseDownTimer.Stop();
        }

        /// <summary>
        /// Only the first completion after an accepted press raises MyButtonClicked. The brush is
        /// then reset according to whether the pointer is still over the button.
        /// </summary>
        private void clickAnim_Completed(object sender, EventArgs e)
        {
            if (m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;
                RoutedEventArgs cargs = new RoutedEventArgs(MyButtonClickedEvent);
                this.RaiseEvent(cargs);
                if (IsMouseOver)
                    theBorder.Background = FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
                else
                    theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
            }
        }
        /// <summary>
        /// Release ends repeating but leaves the press gate alone, so a quick re-press still waits
        /// for the 600 ms timer.
        /// </summary>
        public void Button_Release(object sender, RoutedEventArgs e)
        {
            m_mouseDownTimer.Stop();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            theBorder.Background = FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
        }

        /// <summary>
        /// Leaving stops the repeat, so a press dragged off the button no longer keeps firing.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }

        /// <summary>
        /// Runs on both showing and hiding. It re-arms presses, stops any repeat and resets the
        /// brush.
        /// </summary>
        private void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_buttonIsReadyForAnotherClick = true;
            m_mouseDownTimer.Stop();
            theBorder.Background = FindResource("buttonBackground") as LinearGradientBrush;
        }

        /// <summary>
        /// Marking the inner TextChanged handled stops it bubbling further, and the control's own
        /// MyTextChanged event is raised in its place.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs cargs = new RoutedEventArgs(MyTextChangedEvent);
            this.RaiseEvent(cargs);
        }
        private void OnTextChanged2(object sender, TextChangedEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs cargs = new RoutedEventArgs(MyTextChangedEvent2);
            this.RaiseEvent(cargs);
        }
    }
}
