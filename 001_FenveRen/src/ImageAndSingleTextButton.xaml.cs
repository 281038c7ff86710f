/*
 * Turns a templated image-and-text control into a button that raises its own bubbling routed
 * events: a repeating event on mouse-down and a single click event when the click animation
 * finishes. A mouse-down is accepted only while a ready flag is set. Accepting it clears the flag,
 * raises the repeat event, plays a cloned storyboard and starts two WinForms timers. The 400 ms
 * timer keeps re-raising the repeat event until mouse-up, mouse-leave or a visibility change stops
 * it, and the 600 ms timer sets the ready flag again. Text and image updates of the inner elements
 * are re-raised as MyTextChanged and MyImageSourceChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Data;

namespace FenveRen
{
   /// <summary>
   /// Interaction logic for ImageAndSingleTextButton.xaml
   /// </summary>
   [ContentProperty("MyText")]
   public partial class ImageAndSingleTextButton : UserControl
   {
      /// <summary>
      /// Backs MyText; the ContentProperty attribute makes text placed between the control's XAML
      /// tags land in this property.
      /// </summary>
      public static readonly DependencyProperty MyTextProperty =
          DependencyProperty.Register("MyText", typeof(String), typeof(ImageAndSingleTextButton));

      public static readonly DependencyProperty MyImageSourceProperty =
          DependencyProperty.Register("MyImageSource", typeof(ImageSource), typeof(ImageAndSingleTextButton));

      /// <summary>
      /// Raised once per accepted press, from clickAnim_Completed, after the click animation ends
      /// rather than at mouse-down.
      /// </summary>
      public static readonly RoutedEvent MyButtonClickedEvent =
          EventManager.RegisterRoutedEvent("MyButtonClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButton));

      /// <summary>
      /// Raised immediately on an accepted press and then on every 400 ms tick while the mouse
      /// stays down over a visible control.
      /// </summary>
      public static readonly RoutedEvent MyButtonMouseDownThatRepeatsWhenHeldDownEvent =
          EventManager.RegisterRoutedEvent("MyButtonMouseDownThatRepeatsWhenHeldDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButton));

      public static readonly RoutedEvent MyTextChangedEvent =
          EventManager.RegisterRoutedEvent("MyTextChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButton));

      public static readonly RoutedEvent MyImageSourceChangedEvent =
          EventManager.RegisterRoutedEvent("MyImageSourceChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageAndSingleTextButton));

      Storyboard m_clickAnim = null;
      /// <summary>
      /// Starts false, so presses are ignored until IsVisibleChanged first sets it; after that,
      /// each accepted press clears it for 600 ms.
      /// </summary>
      Boolean m_buttonIsReadyForAnotherClick = false;
      /// <summary>
      /// Only an accepted press sets this, and the first animation completion after that press
      /// clears it. Repeat ticks restart the animation without setting it, so a held press raises
      /// MyButtonClicked only once.
      /// </summary>
      Boolean m_raiseSingleButtonDownEvent = false;
      System.Windows.Forms.Timer m_mouseDownTimer = null;
      System.Windows.Forms.Timer m_buttonReadyForAnotherClickTimer = null;

      public ImageAndSingleTextButton()
      {
         InitializeComponent();

         // Insures the Storyboard always fires on a deep copy of our original resource or we could run into scale issues when 
         // the resource is used more than once
         m_clickAnim = this.FindResource("ClickStoryboard") as Storyboard;
         m_clickAnim = m_clickAnim.Clone();
         m_clickAnim.Completed += new EventHandler(clickAnim_Completed);

         IsVisibleChanged += new DependencyPropertyChangedEventHandler(ImageAndSingleTextButton_IsVisibleChanged);

         m_mouseDownTimer = new System.Windows.Forms.Timer();
         // Repeat interval: holding the button from 0 ms raises the repeat event at 0, 400, 800 ms
         // and so on until release.
         m_mouseDownTimer.Interval = 400;
         m_mouseDownTimer.Tick += new EventHandler(m_mouseDownTimer_Tick);

         m_buttonReadyForAnotherClickTimer = new System.Windows.Forms.Timer();
         // Lockout after an accepted press: a second press 300 ms after the first is ignored,
         // while one at 700 ms is accepted.
         m_buttonReadyForAnotherClickTimer.Interval = 600;
         m_buttonReadyForAnotherClickTimer.Tick += new EventHandler(m_buttonReadyForAnotherClickTimer_Tick);

         textElementButtonText.TextChanged += new TextChangedEventHandler(OnTextChanged);
         // In WPF, TargetUpdated fires when a binding writes into the Image, and only for bindings
         // that ask for that notification.
         imageImageToDisplay.TargetUpdated += new EventHandler<DataTransferEventArgs>(imageImageToDisplay_SourceUpdated);
         this.AddHandler(UserControl .MouseDownEvent, new RoutedEventHandler(Button_Click));
         this.AddHandler(UserControl.MouseUpEvent, new RoutedEventHandler(Button_Release));
      }

      #region Private Event Handlers
      public void Button_Click(Object sender, RoutedEventArgs e)
      {
          // Presses during the 600 ms lockout, or before the first visibility change, are dropped
          // entirely, with no event and no animation.
          if (m_buttonIsReadyForAnotherClick)
          {
              m_buttonIsReadyForAnotherClick = false;
              m_raiseSingleButtonDownEvent = true;
              // Both timers start here; only the ready timer stops itself, while the repeat timer
              // runs until release, mouse-leave or a visibility change.
              m_mouseDownTimer.Start();
              m_buttonReadyForAnotherClickTimer.Start(); 
              RoutedEventArgs newEventArgs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
              RaiseEvent(newEventArgs);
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
        
            // If the control is hidden while the mouse is still down, it stops its own repeat
            // timer instead of raising events.
            if (this.IsVisible)
            {
                RoutedEventArgs newEventArgs = new RoutedEventArgs(MyButtonMouseDownThatRepeatsWhenHeldDownEvent);
                RaiseEvent(newEventArgs);
                this.BeginStoryboard(m_clickAnim);
            }
            else m_mouseDownTimer.Stop();
         
      }

      void clickAnim_Completed(object sender, EventArgs e)
      {
         // Repeat ticks also end up in this handler, but only the completion that follows an
         // accepted press passes this check.
         if (m_raiseSingleButtonDownEvent)
         {
            m_raiseSingleButtonDownEvent = false;

            RoutedEventArgs newEventArgs = new RoutedEventArgs(MyButtonClickedEvent);
            RaiseEvent(newEventArgs);

            // Set default background color after
            if (IsMouseOver)
               theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
            else
               theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
         }
      }

      public void Button_Release(Object sender, RoutedEventArgs e)
      {
          // Only the repeat timer stops on release; the ready timer still has to expire before the
          // next press counts.
          m_mouseDownTimer.Stop();
      }
      #endregion

      #region Protected Functions
      protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
      {
         base.OnMouseEnter(e);
         theBorder.Background = this.FindResource("buttonBackgroundMouseOver") as LinearGradientBrush;
      }

      protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
      {
         base.OnMouseLeave(e);
          // Dragging off the control while holding the button ends the repetition just as a
          // release would.
          m_mouseDownTimer.Stop();
         // Set default background color after a click!
         theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
      }

      void ImageAndSingleTextButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
          // Showing or hiding the control re-arms it at once, cancelling any lockout and any
          // repetition in progress.
          m_buttonIsReadyForAnotherClick = true;
          m_mouseDownTimer.Stop();
          // Set default background color after a click!
         theBorder.Background = this.FindResource("buttonBackground") as LinearGradientBrush;
      }
      #endregion

      #region Public Accesible Functions

      public String MyText
      {
         get { return (String)GetValue(MyTextProperty); }
         set { SetValue(MyTextProperty, value); }
      }

      public ImageSource MyImageSource
      {
         get { return (ImageSource)GetValue(MyImageSourceProperty); }
         set { SetValue(MyImageSourceProperty, value); }
      }

      #endregion

      void OnTextChanged(object sender, TextChangedEventArgs e)
      {
         // Marking the inner TextChanged as handled stops it bubbling further, so outer listeners
         // see only MyTextChanged.
         e.Handled = true;
         RoutedEventArgs newEventArgs = new RoutedEventArgs(MyTextChangedEvent);
         RaiseEvent(newEventArgs);
      }

      void imageImageToDisplay_SourceUpdated(object sender, DataTransferEventArgs e)
      {
         e.Handled = true;
         RoutedEventArgs newEventArgs = new RoutedEventArgs(MyImageSourceChangedEvent);
         RaiseEvent(newEventArgs);
      }

      /// <summary>
      /// CLR wrapper so code and XAML can subscribe with +=; the handlers are stored on the routed
      /// event, not in a delegate field.
      /// </summary>
      public event RoutedEventHandler MyTextChanged
      {
         add { AddHandler(MyTextChangedEvent, value); }
         remove { RemoveHandler(MyTextChangedEvent, value); }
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

      // generic data I can store with a button so I don't have to recreate 1000's of inherited classes
      String m_stringData = null;
      public String StringData
      {
          get { return m_stringData; }
          set { m_stringData = value; }
      }
   }
}
