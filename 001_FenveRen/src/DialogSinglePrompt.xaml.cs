using System;
using System.Windows.Media.Imaging;

namespace FenveRen
{
    /// <summary>
    /// A message with a picture and one button that closes it; the one-button form of DialogPrompt.
    /// </summary>
    public partial class DialogSinglePrompt : System.Windows.Window
    {
        /// <summary>
        /// B may be null, which leaves the picture empty.
        /// </summary>
        public DialogSinglePrompt(BitmapImage B, string text, string buttonText)
        {
            InitializeComponent();

            this.imageDisplayImage.Source = B;
            textQuestion.Text = text;

            buttonOK.MyText = buttonText;

            this.WindowState = System.Windows.WindowState.Maximized;
        }

        private void buttonOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
