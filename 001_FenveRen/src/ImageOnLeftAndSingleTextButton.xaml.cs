/*
 * Implements a user control that shows an image beside text and acts as a button that repeats
 * while held. An accepted mouse-down raises MyButtonMouseDownThatRepeatsWhenHeldDown at once and
 * then every 400 ms until release, mouse leave or a visibility change stops it, and plays a click
 * storyboard each time. The first storyboard completion after the press raises MyButtonClicked
 * once. A 600 ms timer blocks new presses until it ticks. Changes to the inner text and image are
 * passed on as this control's own bubbling events, and the border background switches between a
 * hover brush resource and an idle brush resource.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Controls;

namespace FenveRen
{
	[ContentProperty("MyText")]
	public partial class ImageOnLeftAndSingleTextButton : UserControl
	{
		/// <summary>
		/// Registered without metadata, so there is no default value or change callback. The
		/// column-span logic runs only in the CLR setter below, not when SetValue is called on this
		/// property directly.
		/// </summary>
		public static readonly DependencyProperty MyTextProperty = DependencyProperty.Register("MyText", typeof(string), typeof(ImageOnLeftAndSingleTextButton));
		public static readonly DependencyProperty MyImageSourceProperty = DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageOnLeftAndSingleTextButton));
		
		/// <summary>
		/// Bubbling events raised by this control; the CLR event wrappers further down only add or
		/// remove handlers for these identifiers.
		/// </summary>
		public static readonly RoutedEvent MyButtonClickedEvent = EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButton));
        public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent = EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButton));
        public static readonly RoutedEvent MyTextChangedEvent = EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButton));
		public static readonly RoutedEvent MyImageSourceChangedEvent = EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageOnLeftAndSingleTextButton));
		
		/// <summary>
		/// Private copy of the ClickStoryboard resource, played on every accepted press and every
		/// repeat tick; its Completed event drives MyButtonClicked.
		/// </summary>
		private Storyboard m_clickAnim;
		/// <summary>
		/// Starts false, so presses are ignored until the first IsVisibleChanged or a ready-timer
		/// tick sets it.
		/// </summary>
		private bool m_buttonIsReadyForAnotherClick = false;
		/// <summary>
		/// Set on an accepted press and cleared by clickAnim_Completed, so MyButtonClicked fires at
		/// most once per press even when the storyboard runs many times while the button is held.
		/// </summary>
		private bool m_raiseSingleButtonDownEvent = false;
        /// <summary>
        /// WinForms timers raise Tick through the message loop of the creating thread, so these
        /// handlers run on the control's UI thread.
        /// </summary>
        private System.Windows.Forms.Timer m_mouseDownTimer;
		private System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer;
        private string m_stringData;

		public ImageOnLeftAndSingleTextButton()
		{
			InitializeComponent();

			// Cloning gives each instance its own storyboard, so the Completed handler is not
			// attached to the shared resource; if the resource is missing or not a Storyboard, s
			// is null and Clone throws.
			Storyboard s = this.FindResource("ClickStoryboard") as Storyboard;
			this.m_clickAnim = s.Clone();
			this.m_clickAnim.Completed += new System.EventHandler(clickAnim_Completed);
			this.IsVisibleChanged += new System.Windows.DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

			m_mouseDownTimer = new System.Windows.Forms.Timer();
			// Repeat period while held: holding for 1 s yields events at 0 ms (from Button_Click),
			// 400 ms and 800 ms.
			m_mouseDownTimer.Interval = 400;
			m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);
            
			m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
			// Lockout after an accepted press: a second mouse-down 300 ms after the first is
			// ignored, and one at 700 ms is accepted.
			m_buttonReadyForAnotherClickTimer.Interval = 600;
			m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

			//setup an event for when the text changes
			textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);
			imageImageToDisplay.TargetUpdated += new EventHandler<System.Windows.Data.DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);

			//Handel the click events
			this.AddHandler(Button.MouseDownEvent, new System.Windows.RoutedEventHandler(this.Button_Click));
			// Both handlers are added without handledEventsToo, so mouse events already handled by
			// an inner element never reach Button_Click or Button_Release.
			this.AddHandler(Button.MouseUpEvent, new System.Windows.RoutedEventHandler(this.Button_Release));
		}
		
		// Simulate a mouse-down event
		public void Button_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (m_buttonIsReadyForAnotherClick)
			{
				m_buttonIsReadyForAnotherClick = false;
				m_raiseSingleButtonDownEvent = true;
				// The repeat timer keeps running until Button_Release, OnMouseLeave, a visibility
				// change or a tick while invisible stops it.
				m_mouseDownTimer.Start();
				m_buttonReadyForAnotherClickTimer.Start();

				System.Windows.RoutedEventArgs args = new System.Windows.RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
				// The first repeat event is raised at once instead of waiting for the first 400 ms
				// tick.
				this.RaiseEvent(args);

                this.BeginStoryboard(m_clickAnim);
			}
		}

		private void m_buttonReadyForAnotherClickTimer_Tick(object sender, System.EventArgs e)
		{
			// Stopping first makes the lockout one-shot; the next accepted press restarts it.
			m_buttonReadyForAnotherClickTimer.Stop();
			m_buttonIsReadyForAnotherClick = true;
		}

		private void m_mouseDownTimer_Tick(object sender, System.EventArgs e)
		{
			// If the control was hidden while the button was held, the tick stops the timer
			// instead of raising events.
			if (this.IsVisible)
			{
				System.Windows.RoutedEventArgs args = new System.Windows.RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
				this.RaiseEvent(args);

                this.BeginStoryboard(m_clickAnim);
			}
			else
			{
				m_mouseDownTimer.Stop();
			}
		}

		private void clickAnim_Completed(object sender, System.EventArgs e)
		{
			// Only the first completion after a press finds the flag set; completions caused by
			// repeat ticks do nothing.
			if (m_raiseSingleButtonDownEvent)
			{
				m_raiseSingleButtonDownEvent = false;
				System.Windows.RoutedEventArgs args = new System.Windows.RoutedEventArgs(MyButtonClickedEvent);
				this.RaiseEvent(args);

                // Picks the brush that matches the current pointer state, using the same resources
                // OnMouseEnter and OnMouseLeave apply.
                if (this.IsMouseOver)
                {
                    this.theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
                }
                else
                {
                    this.theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
                }
			}
		}

		public void Button_Release(object sender, System.Windows.RoutedEventArgs e)
		{
			m_mouseDownTimer.Stop();
		}

		protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			this.theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			// Leaving the control ends auto-repeat even while the button is still held.
			m_mouseDownTimer.Stop();
			this.theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
		}

		private void ImageAndSingleTextButton_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			// Runs on both show and hide: it re-arms clicks, ends any repeat and resets the border
			// to the idle brush.
			m_buttonIsReadyForAnotherClick = true;
			m_mouseDownTimer.Stop();
			this.theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
		}

		public string MyText
		{
			get
			{
				return (string)this.GetValue(MyTextProperty);
			}
			set
			{
				this.SetValue(MyTextProperty, value);

				//if there is no text then we want the image to span across
				if (value == "")
				{
					Grid.SetColumnSpan(this.viewBoxImage, 2);
				}
				else
				{
					Grid.SetColumnSpan(this.viewBoxImage, 1);
				}
			}
		}

		public ImageSource MyImageSource
		{
			get
			{
				return (ImageSource)this.GetValue(MyImageSourceProperty);
			}
			set
			{
				this.SetValue(MyImageSourceProperty, value);
			}
		}

		private void OnTextChanged(object sender, TextChangedEventArgs e)
		{
			// Marking the inner event handled stops it from bubbling further; listeners get
			// MyTextChanged from this control instead.
			e.Handled = true;
			RoutedEventArgs args = new RoutedEventArgs(MyTextChangedEvent);
			this.RaiseEvent(args);
		}

		private void imageImageToDisplay_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
		{
			// Handled here so the binding notification stops at this control and
			// MyImageSourceChanged is raised in its place.
			e.Handled = true;
			RoutedEventArgs args = new RoutedEventArgs(MyImageSourceChangedEvent);
			this.RaiseEvent(args);
		}

		// Provide CLR accessors for the event 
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

        /// <summary>
        /// Free-form string stored on the control; nothing in this class reads it.
        /// </summary>
        public string StringData
        {
            get { return m_stringData; }
            set { m_stringData = value; }
        }
	}
}
