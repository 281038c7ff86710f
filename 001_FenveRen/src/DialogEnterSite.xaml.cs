namespace FenveRen
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Interaction logic for DialogEnterSite.xaml
    /// </summary>
    public partial class DialogEnterSite : Window
    {
        public String URL;

        public DialogEnterSite()
        {
            this.InitializeComponent();

            this.WindowState = System.Windows.WindowState.Maximized;
        }

        void OnKeyDownHandler(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.processURLEntry();
            }
            else if (e.Key == Key.Tab)
            {
                // Marking Tab handled keeps it from moving focus out of the address box.
                e.Handled = true;
            }
        }

        void buttonOK_Click(Object sender, RoutedEventArgs e)
        {
            this.processURLEntry();
        }

        void processURLEntry()
        {
            this.URL = this.textBoxURL.Text;

            // Make sure that we have a valid URI.  If not, apologize to the user and give them a chance to try again.
            if (this.URL.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == false && this.URL.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == false)
            {
                this.URL = this.URL.Insert(0, "http://");
            }

            bool badURL;
            Regex expression = new Regex(@"(([a-zA-Z][0-9a-zA-Z+\-\.]*:)?/{0,2}[0-9a-zA-Z;/?:@&=+$\.\-_!~*'()%]+)?(#[0-9a-zA-Z;/?:@&=+$\.\-_!~*'()%]+)?");
            Match match = expression.Match(this.URL);
            if(match.Success) badURL = false;
            else badURL = true;

            try
            {
                // The Uri constructor throws on a malformed address, so the dialog closes only
                // when parsing succeeds.
                Uri uri = new Uri(this.URL); // Just to test Exception
                this.Close();
            }
            catch (Exception ex)
            {
                Global.Log("DialogEnterSite: Error when entering the site " + this.URL + " with error = " + ex.Message, true);
                badURL = true;
            }

            // Should the user choose to re-enter the URL, then so be it.  Otherwise, give up.
            if (badURL == true)
            {
                DialogPrompt dialogPrompt = new DialogPrompt(new BitmapImage(new Uri("pack://application:,,,/Images/questionmark.png")), "Invalid URL:\n\n" + this.URL, "Try Again", "Cancel");
                dialogPrompt.ShowDialog();
                // Try Again leaves the dialog open with the typed text, while URL keeps the
                // prefixed value.
                if (dialogPrompt.AnswerToPromptIsYes == true)
                {
                    // ... do nothing and give them the opportunity to try again.
                    return;
                }
                else
                {
                    // After Cancel, URL is null rather than the rejected text.
                    this.URL = null;
                    this.Close();
                }
            }
        }
    }
}
