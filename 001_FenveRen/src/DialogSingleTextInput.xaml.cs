using System;
using System.Windows;
using System.Windows.Controls;

namespace FenveRen {
    /// <summary>
    /// This dialog lets the user answer a question with a single line of text.
    /// </summary>
    public partial class DialogSingleTextInput : System.Windows.Window {
        
        private string m_Answer;

        /// <summary>
        /// Stays null unless the dialog is closed with Return or the button. Closing the window any
        /// other way leaves no answer.
        /// </summary>
        public string Answer {
            get {
                return this.m_Answer;
            }
            set {
                this.m_Answer = value;
            }
        }
       
        private void OnKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e) {
            // Return submits the same way as the button.
            if (e.Key == System.Windows.Input.Key.Return) {
                this.processButtonPressed();
            }
            else if (e.Key == System.Windows.Input.Key.Tab) {
                // Marking Tab handled keeps focus in the text box instead of moving to the button.
                e.Handled = true;
            }
        }

        private void processButtonPressed() {
            this.m_Answer = this.textBoxInput.Text;
            this.Close();
        }

        private void button_Click(object sender, System.Windows.RoutedEventArgs e) {
            processButtonPressed();
        }

        public DialogSingleTextInput(System.Windows.Media.Imaging.BitmapImage imageToDisplay, string questionText, string buttonText, string textEditBoxText) {
            this.InitializeComponent();

            this.WindowState = System.Windows.WindowState.Maximized;

            this.imageDisplayImage.Source = imageToDisplay;
            this.textQuestion.Text = questionText;
            this.theButton.MyText = buttonText;

            this.textBoxInput.Text = textEditBoxText;
            this.textBoxInput.TextAlignment = System.Windows.TextAlignment.Center;
            if (this.textBoxInput.Text.Length > 0) {
                // Puts the caret after any prefilled text so typing continues at the end.
                this.textBoxInput.CaretIndex = this.textBoxInput.Text.Length;
            }
            this.WindowState = System.Windows.WindowState.Maximized;
        }

        public DialogSingleTextInput(System.Windows.Media.Imaging.BitmapImage imageToDisplay, string questionText, string buttonText) {
            this.InitializeComponent();

            this.WindowState = System.Windows.WindowState.Maximized;

            this.imageDisplayImage.Source = imageToDisplay;
            this.textQuestion.Text = questionText;
            this.theButton.MyText = buttonText;            
            
            // Only this constructor removes the text box context menu; the prefilled-text
            // constructor keeps it.
            Global.DisableContextMenu(textBoxInput);

            this.WindowState = System.Windows.WindowState.Maximized;
        }

        public void SetTextEditMaxSize(int maxCharacters) {
            // A MaxLength of 0 means no limit on the text box.
            this.textBoxInput.MaxLength = maxCharacters;
        }
    }
}
