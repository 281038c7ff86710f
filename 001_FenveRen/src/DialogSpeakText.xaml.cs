using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using System.Speech.Synthesis;

namespace FenveRen
{
    /// <summary>
    /// Interaction logic for DialogSpeakText.xaml
    /// </summary>
    public partial class DialogSpeakText : Window
    {
        public enum ButtonLocation { Left, Centre, Right };

        private const int numberOfCharactersInDialogSpeakText = 130;

        private SpeechSynthesizer m_speechSynth;
        private int m_numberOfPages;
        private int m_currentPage;
        private string m_remainderText;

        /// <summary>
        /// Shows the text in pages of about 130 characters, speaking each page and moving to the
        /// next when its speech finishes. The window closes itself after the last page.
        /// </summary>
        public DialogSpeakText(string text, Contact contactWhoTextIsFrom, ButtonLocation buttonJustificationOnForm)
        {
            m_speechSynth = new SpeechSynthesizer();

            System.Collections.ObjectModel.ReadOnlyCollection<InstalledVoice> installedVoices = m_speechSynth.GetInstalledVoices();

            foreach (InstalledVoice iv in installedVoices)
            {
                // The named voice is selected only when it is among the installed voices.
                // Otherwise the synthesizer keeps its default voice.
                if (iv.VoiceInfo.Name == "Microsoft Anna")
                {
                    m_speechSynth.SelectVoice("Microsoft Anna");
                }
            }

            // -10 (slow, easy to comprehend) to 10 (fast).
            m_speechSynth.Rate = -2;

            m_speechSynth.Volume = 100;

            // Empty text becomes "." so there is always at least one page. Without it the first
            // SpeakCompleted call would find nothing left and close the window at once.
            if (text.Length > 0)
            {
                m_remainderText = text;
            }
            else
            {
                m_remainderText = ".";
            }

            // OnInitialized reads m_remainderText and m_speechSynth during InitializeComponent, so
            // both must be set before this call.
            InitializeComponent();

            this.WindowState = System.Windows.WindowState.Maximized;

            if (contactWhoTextIsFrom != null)
            {
                imageSender.Source = new BitmapImage(new Uri(contactWhoTextIsFrom.ImagePath));
            }

            this.textPrompt.FontSize = this.textPrompt.FontSize * Global.ScaleWidthFactor();

            if (buttonJustificationOnForm == ButtonLocation.Left)
            {
                Grid.SetColumn(theButton, 0);
            }
            else if (buttonJustificationOnForm == ButtonLocation.Right)
            {
                Grid.SetColumn(this.theButton, 2);
            }
            //else - centre, leave button in the center
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // The count is taken once from the full length. For example, 300 characters give
            // ceil(300 / 130) = 3.
            m_numberOfPages = Convert.ToInt16(Math.Ceiling((double)m_remainderText.Length / numberOfCharactersInDialogSpeakText));
            m_currentPage = 1;

            m_speechSynth.SpeakCompleted += m_speechSynth_SpeakCompleted;
            // Called directly to show and speak page one. Later pages come from the SpeakCompleted
            // event, and the arguments are not used.
            this.m_speechSynth_SpeakCompleted(new Object(), null);
        }

        private void m_speechSynth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            // the remainder bit is this: while i am speaking each section of text in the window, the rest of the text has been building up in 
            // the variable m_remainderText. 

            if (m_remainderText.Length > 0)//after all this is done, we will have gone through all the text and speech synthesized.
            {
                int endOfTextToSpeakFor = 0;

                if (m_remainderText.Length <= numberOfCharactersInDialogSpeakText)
                {
                    // Everything left fits on this page, so the cut is at the last index.
                    endOfTextToSpeakFor = m_remainderText.Length - 1;
                }
                else
                {

                    //find the place a sentence ends or a space after the first screenful, may not fit on one screen
                    string character;

                    bool punctuationHasBeenFound = false;

                    // If no punctuation or space is found, the cut stays at index 130, making a
                    // page of 131 characters.
                    endOfTextToSpeakFor = numberOfCharactersInDialogSpeakText;

                    int n = numberOfCharactersInDialogSpeakText;
                    // Looks for a sentence end in indices 130 to 209. The punctuation mark stays
                    // on the current page.
                    for (int i = 0; i < 80; i++)
                    {
                        n = numberOfCharactersInDialogSpeakText + i;

                        // The text ends before the search window does, so the default cut stays.
                        if (n > m_remainderText.Length - 1)
                        {
                            break;//we found nothing, at least it wouldnt fit on the 2nd page anyway
                        }

                        character = m_remainderText.Substring(n, 1);
                        if ((character == ".") || (character == "!") || (character == "?"))
                        {
                            endOfTextToSpeakFor = n;
                            punctuationHasBeenFound = true;
                            break;//escape loop
                        }
                    }

                    // With no sentence end nearby, a space in the same window is used instead. The
                    // space stays at the end of the current page.
                    if (punctuationHasBeenFound == false)
                    {
                        for (int i = 0; i < 80; i++)
                        {
                            n = numberOfCharactersInDialogSpeakText + i;

                            if (n > m_remainderText.Length - 1)
                            {
                                break;//we found nothing, at least it wouldnt fit on the 2nd page anyway
                            }

                            character = m_remainderText.Substring(n, 1);
                            if (character == " ")
                            {
                                endOfTextToSpeakFor = n;
                                break;//escape loop
                            }
                        }
                    }
                }

                // splits the string up into basically a current page, and the remaining page. the remaining page is sent to whatever calls speak again
                string currenttext = m_remainderText.Substring(0, endOfTextToSpeakFor + 1);
                // For example, a cut at 140 shows characters 0 to 140 (141 characters), and the
                // remainder starts at index 141.
                m_remainderText = m_remainderText.Substring(endOfTextToSpeakFor + 1);

                string pageof = "Page " + m_currentPage + " of " + m_numberOfPages;

                textPrompt.Text = currenttext;
                this.textPageNumber.Text = pageof;

                System.Console.WriteLine("Speaking: [" + currenttext + "]");

                // Only the spoken copy is filtered. The screen shows the text unchanged.
                this.m_speechSynth.SpeakAsync(Emails.FilterOutNonSpokenCharacters(currenttext));//need to filter it here for "2008 R2" to read right

                m_currentPage++;
            }
            else
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops any speech still queued when the window closes by any route. The handler is
            // removed first, so the cancelled page does not queue the next one.
            m_speechSynth.SpeakCompleted -= m_speechSynth_SpeakCompleted;
            m_speechSynth.SpeakAsyncCancelAll();
            base.OnClosed(e);
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            m_speechSynth.Pause();
            m_speechSynth.SpeakAsyncCancelAll();

            this.Close();
        }

    }

}
