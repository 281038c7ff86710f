/*
 * Image button control that turns raw mouse presses into animated, rate-limited click events. A
 * press is accepted only while m_buttonIsReadyForAnotherClick is true. An accepted press raises
 * the repeat event at once, plays the click storyboard, starts a 400 ms repeat timer and a 600 ms
 * one-shot timer that re-arms the button. The storyboard's Completed handler raises
 * MyButtonClicked once per accepted press, while release, mouse leave or a visibility change stop
 * the repeating. Binding updates to the inner image are re-raised as MyImageSourceChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Speech.Synthesis;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Forms = System.Windows.Forms;


namespace FenveRen
{
    [System.Windows.Markup.ContentProperty("MyText")]
    public partial class ImageButton : UserControl
    {
        /// <summary>
        /// Dependency property, so XAML can bind or style the picture the button shows.
        /// </summary>
        public ImageSource MyImageSource
        {
            get { return (ImageSource)GetValue(MyImageSourceProperty); }
            set { SetValue(MyImageSourceProperty, value); }
        }
        public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageButton));

        //Button animation stuff
        Storyboard m_clickAnim;
        /// <summary>
        /// Starts false, so presses are ignored until the first IsVisibleChanged sets it to true.
        /// </summary>
        private bool m_buttonIsReadyForAnotherClick = false;
        /// <summary>
        /// Set by an accepted press and cleared by the next storyboard completion, so each accepted
        /// press yields at most one MyButtonClicked.
        /// </summary>
        private bool m_raiseSingleButtonDownEvent = false;
        Forms.Timer m_mouseDownTimer = null, m_buttonReadyForAnotherClickTimer=null;


        public ImageButton()
        {   
            InitializeComponent();

            Storyboard theAnim = this.FindResource("ClickStoryboard") as Storyboard;
            // The clone is the instance this button begins and attaches Completed to, so the
            // shared resource is never started or given a handler.
            m_clickAnim = theAnim.Clone();
            m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

            //used to direct the MouseDown repeating button behavior
            m_mouseDownTimer = new Forms.Timer();
            // While the mouse stays down, the repeat event fires at 0, 400, 800 ms and so on after
            // an accepted press, until release, leave or a visibility change stops the timer.
            m_mouseDownTimer.Interval = 400;//ms
            m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

            //delay showing another button click until this happens
            m_buttonReadyForAnotherClickTimer = new Forms.Timer();
            // A press at 0 ms is accepted, one at 300 ms is ignored, and one at 700 ms is accepted
            // because this timer re-armed the button at 600 ms.
            m_buttonReadyForAnotherClickTimer.Interval = 600;//ms
            m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

            // TargetUpdated is raised only for bindings that set NotifyOnTargetUpdated, so the
            // image source binding in the XAML must set it for this to fire.
            this.imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);

            //required for when the mouse is down a long time and the button click needs to repeat
            this.AddHandler(MouseDownEvent, new RoutedEventHandler(Button_Click));
            // Handlers are added with AddHandler, so these two run for every mouse button pressed
            // or released over the control.
            this.AddHandler(MouseUpEvent, new RoutedEventHandler(Button_Release));
            
        }


        //Yes, you need an event for if the image changes
        public event RoutedEventHandler MyImageSourceChanged
        {
            add { AddHandler(MyImageSourceChangedEvent, value); }
            remove { RemoveHandler(MyImageSourceChangedEvent, value); }
        }
        public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageButton));
        private void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // Stops the binding's TargetUpdated from routing further, so parents see only the
            // MyImageSourceChanged event raised in its place.
            e.Handled = true;
            RoutedEventArgs newEventArgs = new RoutedEventArgs(MyImageSourceChangedEvent);
            this.RaiseEvent(newEventArgs);
        }


        //A Click event is bubbled once the click animation has completed.

        public event RoutedEventHandler MyButtonClicked
        {
            add { AddHandler(MyButtonClickedEvent, value); }
            remove { RemoveHandler(MyButtonClickedEvent, value); }
        }
        public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageButton));
        
        //When the user holds down the mouse, a second event is bubbled up if it is held down long enough.
        public event RoutedEventHandler MyButtonMouseDownThatRepeatsWhenHeldDown
        {
            add { AddHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
            remove { RemoveHandler(MyButtonMouseDownThatRepeatsWhenHeldDownEvent, value); }
        }
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageButton));
        
       
        //BUTTON ANIMATION CODE ///////////////////////////////////////////////////////////////////////////////////////
        public void Button_Click(object sender, RoutedEventArgs e)
        {
            if (m_buttonIsReadyForAnotherClick)
            {
                // Cleared first so further presses are ignored until the 600 ms timer sets it
                // again.
                m_buttonIsReadyForAnotherClick = false;
                
                m_raiseSingleButtonDownEvent = true;

                m_mouseDownTimer.Start();
                m_buttonReadyForAnotherClickTimer.Start();

                // The repeat event is raised right away on the press, while MyButtonClicked waits
                // for the animation to finish.
                RoutedEventArgs theEventArgs = new RoutedEventArgs(ImageButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                this.RaiseEvent(theEventArgs);

                this.BeginStoryboard(m_clickAnim);
            }
        }
        private void m_buttonReadyForAnotherClickTimer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes this a one-shot delay.
            m_buttonReadyForAnotherClickTimer.Stop();

            m_buttonIsReadyForAnotherClick = true;
        }
        private void m_mouseDownTimer_Tick(object sender, EventArgs e)
        {
            // If the control was hidden without a visibility change reaching the handler below,
            // the first tick while hidden stops the repeating.
            if (this.IsVisible)
            {
                RoutedEventArgs theEventArgs = new RoutedEventArgs(ImageButton.MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                this.RaiseEvent(theEventArgs);

                this.BeginStoryboard(m_clickAnim);
            }
            else
            {
                m_mouseDownTimer.Stop();
            }
        }

        private void clickAnim_Completed(object sender, EventArgs e)
        {
            // Repeat ticks also restart the storyboard, but once the flag is cleared their
            // completions raise nothing.
            if(m_raiseSingleButtonDownEvent)
            {
                m_raiseSingleButtonDownEvent = false;

                RoutedEventArgs theEventArgs = new RoutedEventArgs(ImageButton.MyButtonClickedEvent);
                this.RaiseEvent(theEventArgs);

                // The animation may have left another brush on the border, so the background is
                // set again to match where the pointer now is.
                if (this.IsMouseOver == true)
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
            // Only the repeating stops here. Re-arming is left to the 600 ms timer, so a quick
            // release and re-press is still ignored.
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

            // Leaving while the mouse is held stops the repeat events even though no release
            // reaches this control.
            m_mouseDownTimer.Stop();
            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }
        private void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs both when the control is shown and when it is hidden. It re-arms the button at
            // once, cancels any repeating and restores the normal background.
            m_buttonIsReadyForAnotherClick = true;
            m_mouseDownTimer.Stop();
            theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
        }
    }
}//End of namespace
