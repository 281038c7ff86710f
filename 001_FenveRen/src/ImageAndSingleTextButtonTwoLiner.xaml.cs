/*
 * Provides a clickable image button with two lines of text that reports a press in two ways: a
 * repeat event raised at once and then every 400 ms while the mouse stays down, and one click
 * event raised when the click animation finishes. A press is ignored until 600 ms after the last
 * accepted press. Visibility changes, mouse leave and mouse up stop the repeat timer and reset the
 * background. Changes to the inner text boxes and to the image are re-raised as this control's own
 * bubbling events.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Data;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;

namespace FenveRen
{
    [System.Windows.Markup.ContentProperty("MyText")]
    public partial class ImageAndSingleTextButtonTwoLiner : UserControl
    {
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyTextProperty2 = DependencyProperty.Register("MyText2", typeof(string), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageAndSingleTextButtonTwoLiner));

        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent2 = EventManager.RegisterRoutedEvent("MyTextChanged2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButtonTwoLiner));

        /// <summary>
        /// Per-instance copy of the ClickStoryboard resource. Its Completed event drives the single
        /// MyButtonClicked raise.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard m_clickAnim;
        /// <summary>
        /// Starts false, so presses are ignored until IsVisibleChanged first fires or the lockout
        /// timer ticks.
        /// </summary>
        private bool m_buttonIsReadyForAnotherClick;
        /// <summary>
        /// Set on each accepted press and cleared when the click animation completes, so
        /// MyButtonClicked is raised at most once per accepted press, however often the repeat
        /// timer restarts the animation.
        /// </summary>
        private bool m_raiseSingleButtonDownEvent;
        /// <summary>
        /// WinForms timers tick on the thread that created them, so their handlers can touch the
        /// visual tree directly.
        /// </summary>
        private System.Windows.Forms.Timer m_mouseDownTimer;
        private System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer;
        private string m_stringData;

        public ImageAndSingleTextButtonTwoLiner()
        {
            InitializeComponent();

            System.Windows.Media.Animation.Storyboard storyboard = this.FindResource("ClickStoryboard") as System.Windows.Media.Animation.Storyboard;
            // The resource is cloned so the Completed handler attaches to this control's own
            // storyboard and not to the shared resource.
            m_clickAnim = storyboard.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

            IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            m_mouseDownTimer = new System.Windows.Forms.Timer();
            m_mouseDownTimer.Interval = 400;
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
            m_buttonReadyForAnotherClickTimer.Interval = 600;
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

            textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);
            textElementButtonText2.TextChanged += new TextChangedEventHandler(OnTextChanged2);
            imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);

            // The handlers are added by routed event, so a mouse down or mouse up that another
            // handler marks as handled does not reach them.
            this.AddHandler(UserControl.MouseDownEvent, new RoutedEventHandler(Button_Click));
            this.AddHandler(UserControl.MouseUpEvent, new RoutedEventHandler(Button_Release));
        }

        /// <summary>
        /// Example: a press at 0 ms raises the repeat event at 0 ms, 400 ms and 800 ms while the
        /// button is held. A second press at 300 ms is ignored, and presses are accepted again from
        /// 600 ms.
        /// </summary>
        public void Button_Click(object sender, RoutedEventArgs e)
        {
            if (m_buttonIsReadyForAnotherClick)
            {
                m_buttonIsReadyForAnotherClick = false;
                m_raiseSingleButtonDownEvent = true;
                // Only the first tick arrives after 400 ms. The event for time zero is raised
                // directly just below.
                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();
                RoutedEventArgs eventArgs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(eventArgs);
                BeginStoryboard(m_clickAnim);
            }
        }

        /// <summary>
        /// Runs once per accepted press, because it stops its own timer before re-arming the
        /// button.
        /// </summary>
        void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            // A hidden control gets no mouse up or mouse leave, so repetition ends here once the
            // control is no longer visible.
            if (IsVisible)
            {
                RoutedEventArgs eventArgs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(eventArgs);
                BeginStoryboard(m_clickAnim);
            }
            else
            {
                m_mouseDownTimer.Stop();
            }
        }

        /// <summary>
        /// Both repeat ticks and accepted presses restart the animation, but only a pending press
        /// flag turns a completion into a click. Afterwards the background is put back according to
        /// whether the pointer is still over the control.
        /// </summary>
        void clickAnim_Completed(object sender, EventArgs e)
        {
            if (m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;
                RoutedEventArgs eventArgs = new RoutedEventArgs(MyButtonClickedEvent);
                RaiseEvent(eventArgs);

                if (IsMouseOver)
                {
                    theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as System.Windows.Media.LinearGradientBrush;
                }
                else
                {
                    theBorder.Background = this.FindResource("buttonBackground") as System.Windows.Media.LinearGradientBrush;
                }
            }
        }

        /// <summary>
        /// Only repetition stops here. The lockout timer keeps running, so a quick second press is
        /// still refused until it ticks.
        /// </summary>
        public void Button_Release(object sender, RoutedEventArgs e)
        {
            m_mouseDownTimer.Stop();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as System.Windows.Media.LinearGradientBrush;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving while the button is held ends repetition, so dragging off the button acts as
            // a release.
            m_mouseDownTimer.Stop();
            theBorder.Background = this.FindResource("buttonBackground") as System.Windows.Media.LinearGradientBrush;
        }

        /// <summary>
        /// Runs on both hide and show, so a control shown again starts ready, not repeating, and
        /// with the normal background. The lockout timer is left running, and its tick only sets
        /// the same ready flag again.
        /// </summary>
        void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
                m_buttonIsReadyForAnotherClick = true;
                m_mouseDownTimer.Stop();
                theBorder.Background = this.FindResource("buttonBackground") as System.Windows.Media.LinearGradientBrush;
        }

        public string MyText
        {
            get { return (string)GetValue(MyTextProperty);}
            set { SetValue(MyTextProperty, value);}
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

        void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // The inner TextChanged is marked handled so that outside listeners see only this
            // control's MyTextChanged event.
            e.Handled = true;
            RoutedEventArgs eventArgs = new RoutedEventArgs(MyTextChangedEvent);
            RaiseEvent(eventArgs);

        }

        void OnTextChanged2(object sender, TextChangedEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs eventArgs = new RoutedEventArgs(MyTextChangedEvent2);
            RaiseEvent(eventArgs);

        }

        /// <summary>
        /// TargetUpdated comes from a binding on the image, so MyImageSourceChanged follows data
        /// transfers to that target.
        /// </summary>
        void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs eventArgs = new RoutedEventArgs(MyImageSourceChangedEvent);
            RaiseEvent(eventArgs);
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

        /// <summary>
        /// A plain field-backed value, not a dependency property, so it cannot be the target of
        /// bindings or styles.
        /// </summary>
        public string StringData
        {
            get { return m_stringData; }
            set { m_stringData = value; }
        }
    }
}
