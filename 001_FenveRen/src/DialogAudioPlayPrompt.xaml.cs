using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Timer = System.Windows.Forms.Timer;

namespace FenveRen
{
    /// <summary>
    /// Plays a voicemail MP3, a received one or a recording before it is sent, and counts down the
    /// time left. The window closes itself when the sound ends, fails, or Stop is touched.
    /// </summary>
    public partial class DialogAudioPlayPrompt : Window
    {
        private readonly MediaPlayer m_mediaPlayer;
        private readonly Timer m_countdownTimer;

        private string m_soundFilePath;

        public DialogAudioPlayPrompt(string soundFilePath, Contact C)
        {
            InitializeComponent();

            WindowState = System.Windows.WindowState.Maximized;

            m_soundFilePath = soundFilePath;

            // The contact is null when the sender is not in the address book.
            if (C != null)
            {
                imageContact.Source = new BitmapImage(new Uri(C.ImagePath));
            }

            textPrompt.Text = "Now playing the voice mail.";
            textTimer.Foreground = System.Windows.Media.Brushes.Red;

            m_mediaPlayer = new MediaPlayer();
            m_mediaPlayer.Volume = ProgramSettings.SOUND_PLAYER_VOLUME / 100.0;
            m_mediaPlayer.MediaOpened += m_mediaPlayer_MediaOpened;
            m_mediaPlayer.MediaEnded += m_mediaPlayer_MediaEnded;
            m_mediaPlayer.MediaFailed += m_mediaPlayer_MediaFailed;

            m_countdownTimer = new Timer();
            m_countdownTimer.Interval = 1000;
            m_countdownTimer.Tick += TimerEventProcessor;
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Playing starts in MediaOpened, once the file's length is known.
            m_mediaPlayer.Open(new Uri(m_soundFilePath));
        }

        private void m_mediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            m_mediaPlayer.Play();
            TimerEventProcessor(m_countdownTimer, EventArgs.Empty);
            m_countdownTimer.Start();
        }

        private void TimerEventProcessor(Object sender, EventArgs e)
        {
            if (m_mediaPlayer.NaturalDuration.HasTimeSpan)
            {
                textTimer.Text = CountDownShortString(m_mediaPlayer.NaturalDuration.TimeSpan - m_mediaPlayer.Position);
            }
        }

        private void m_mediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            Close();
        }

        private void m_mediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            Global.Log("DialogAudioPlayPrompt: Error playing " + m_soundFilePath + ". Exception = " + e.ErrorException.Message, true);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The sound stops whichever way the window closes.
            m_countdownTimer.Stop();
            m_mediaPlayer.Stop();
            m_mediaPlayer.Close();

            base.OnClosed(e);
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Minutes and seconds, e.g. 0:05 or 4:59. Used for the time left here and for the time
        /// recorded in DialogAudioPrompt.
        /// </summary>
        public static string CountDownShortString(TimeSpan t)
        {
            return (int)t.TotalMinutes + ":" + t.Seconds.ToString("00");
        }
    }
}
