/*
 * Implements a button-like user control that shows two text lines and an image. It turns a mouse
 * press into a one-shot click plus a held-down event that repeats, and re-raises changes of its
 * inner text elements and image as its own bubbling routed events. An accepted press raises the
 * held-down event at once, plays a storyboard whose completion raises the single click, and starts
 * two timers. One timer repeats the held-down event every 400 ms until release, mouse leave or
 * hiding; the other re-arms the control 600 ms later. The handlers coordinate through the ready
 * flag, the single-click flag and these two timers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FenveRen
{
    [ContentPropertyAttribute("MyText")]
    public partial class ImageOnRightAndSingleTextButtonTwoLiner : UserControl
{

        #region dependency property
        /// <summary>
        /// Registered without metadata, so all three properties default to null and no change
        /// callback runs; the MyTextChanged and MyImageSourceChanged events are driven by the inner
        /// elements' events hooked in the constructor, not by these properties.
        /// </summary>
        public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string),typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyTextProperty2 = DependencyProperty.Register("MyText2", typeof(string),typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource),typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        #endregion

        #region routed events

        /// <summary>
        /// All five events bubble, so any ancestor can handle them; MyButtonClicked fires once per
        /// accepted press, while the held-down event fires on the press and again on every repeat
        /// tick.
        /// </summary>
        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked",RoutingStrategy.Bubble,typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButtonTwoLiner));

        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyTextChangedEvent2 = EventManager.RegisterRoutedEvent("MyTextChanged2", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnRightAndSingleTextButtonTwoLiner));
        
        public event RoutedEventHandler MyTextChanged { add { AddHandler(MyTextChangedEvent, value); } remove { RemoveHandler(MyTextChangedEvent, value); } }
        public event RoutedEventHandler MyTextChanged2 { add { AddHandler(MyTextChangedEvent2, value); } remove { RemoveHandler(MyTextChangedEvent2, value); } }
        public event RoutedEventHandler MyImageSourceChanged { add { AddHandler(MyImageSourceChangedEvent, value); } remove { RemoveHandler(MyImageSourceChangedEvent, value); } }

        public event RoutedEventHandler MyButtonClicked { add { AddHandler(MyButtonClickedEvent, value); } remove { RemoveHandler(MyButtonClickedEvent, value); } }
        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown { add { AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); } remove { RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); } }
        #endregion

        /// <summary>
        /// WinForms timers tick on the thread that created them, here the UI thread, so their
        /// handlers can touch the control and raise routed events directly.
        /// </summary>
        private System.Windows.Forms.Timer m_mouseDownTimer;
        private System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer;
        private Storyboard m_clickAnim;
        /// <summary>
        /// Starts false and is set true only by a visibility change or by the 600 ms timer, so a
        /// press before the control's first IsVisibleChanged is ignored.
        /// </summary>
        private bool m_buttonIsReadyForAnotherClick;
        /// <summary>
        /// Set by an accepted press and cleared by the next storyboard completion, so repeat ticks
        /// that replay the storyboard never raise another MyButtonClicked.
        /// </summary>
        private bool m_raiseSingleButtonDownEvent;

        public ImageOnRightAndSingleTextButtonTwoLiner()
        {
            this.InitializeComponent();

            // FindResource throws if the key is missing; cloning gives this control its own
            // storyboard, so the Completed handler is attached to the copy and not to the shared
            // resource.
            Storyboard s = this.FindResource("ClickStoryboard") as Storyboard;
            m_clickAnim = s.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);


            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            #region timers
            // With these intervals, a press at 0 ms raises the held-down event at 0, 400, 800 ms
            // and so on while held, and the control accepts a new press from 600 ms; a second
            // press at 300 ms is dropped.
            m_mouseDownTimer = new System.Windows.Forms.Timer();
            m_mouseDownTimer.Interval = 400;
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
            m_buttonReadyForAnotherClickTimer.Interval = 600;
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);
            #endregion

            this.textElementButtonText.TextChanged += OnTextChanged;
            this.textElementButtonText2.TextChanged += OnTextChanged2;
            this.imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);
            // Registered without handledEventsToo, so a mouse press already marked handled by an
            // inner element never reaches Button_Click.
            this.AddHandler(UserControl.MouseDownEvent, new RoutedEventHandler(Button_Click));
            this.AddHandler(UserControl.MouseUpEvent, new RoutedEventHandler(Button_Release));
        }

        public void Button_Click(object sender, RoutedEventArgs e)
        {
            if (m_buttonIsReadyForAnotherClick == true)
            {
                // Clearing the flag first means that, while the control stays visible, only the
                // 600 ms timer makes it ready again, whatever the mouse does.
                m_buttonIsReadyForAnotherClick = false; 
                m_raiseSingleButtonDownEvent = true;

                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();

                RoutedEventArgs r = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(r);
                this.BeginStoryboard(m_clickAnim); //animation completes call raisemousedownevent function        
            }
        }

        private void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            m_buttonReadyForAnotherClickTimer.Stop();
            m_buttonIsReadyForAnotherClick = true;
        }

        /// <summary>
        /// Each tick repeats the held-down event and replays the animation; if the control has been
        /// hidden, the timer stops instead, ending the repeat even without a mouse-up.
        /// </summary>
        private void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            if (this.IsVisible)
            {
                RoutedEventArgs r = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(r);
                this.BeginStoryboard(m_clickAnim);
            }
            else
                m_mouseDownTimer.Stop();
        }

        private void clickAnim_Completed(object sender, EventArgs e)
        {
            //raise mouse down event for a single mouse stroke
            if (m_raiseSingleButtonDownEvent == true)
            {
                // Clearing the flag here means only the first completion after an accepted press
                // raises MyButtonClicked; completions caused by repeat ticks skip this block.
                m_raiseSingleButtonDownEvent = false;
                RoutedEventArgs r = new RoutedEventArgs(MyButtonClickedEvent);
                RaiseEvent(r);

                // The press animation may have changed the background, so it is reset to the brush
                // matching the current hover state.
                if (this.IsMouseOver)
                    theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
                else
                    theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
            }
        }

        public void Button_Release(object sender, RoutedEventArgs e)
        {
            // Only ends the repeat; readiness is still governed by the 600 ms timer, so releasing
            // early does not allow an immediate new press.
            m_mouseDownTimer.Stop();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving stops the repeat even while the button is held, because a mouse-up outside
            // the control would not reach Button_Release.
            m_mouseDownTimer.Stop();
            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }

        private void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on both showing and hiding, so a control hidden mid-press comes back ready,
            // with no repeat running and the normal background.
            m_buttonIsReadyForAnotherClick = true;
            m_mouseDownTimer.Stop();
            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }

        public string MyText
        {
            get { return (string)GetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyTextProperty); }
            set { SetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyTextProperty, value); }
        }
        public string MyText2
        {
            get { return (string)GetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyTextProperty2); }
            set { SetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyTextProperty2, value); }
        }
        public ImageSource MyImageSource
        {
            get { return (ImageSource)GetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyImageSourceProperty); }
            set { SetValue(ImageOnRightAndSingleTextButtonTwoLiner.MyImageSourceProperty, value); }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Marking the inner TextChanged handled stops it bubbling past this control, so
            // outside listeners see only MyTextChanged; the second text element and the image
            // follow the same pattern.
            e.Handled = true;
            RoutedEventArgs r = new RoutedEventArgs(MyTextChangedEvent);
            RaiseEvent(r);
        }
        private void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
        {

            // TargetUpdated fires only for bindings that set NotifyOnTargetUpdated, so
            // MyImageSourceChanged is raised only when such a binding transfers a value to the
            // image.
            e.Handled = true;
            RoutedEventArgs r = new RoutedEventArgs(MyImageSourceChangedEvent);
            RaiseEvent(r);
        }
        private void OnTextChanged2(object sender, TextChangedEventArgs e)
        {
            e.Handled = true;
            RoutedEventArgs r = new RoutedEventArgs(MyTextChangedEvent2);
            RaiseEvent(r);
        }
    }
}
