using NAudio.Wave;
using System;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace FenveRen
{
    public partial class DialogAudioPrompt
    {
        private WaveIn waveInStream;
        private WaveFileWriter writer;

        private readonly Timer m_myTimer;
        private TimeSpan m_counter;

        private SoundRecorder m_soundRecorder;

        private string m_soundFilePath; // the full path of the final mp3 file

        private bool m_actuallyRecordedSomething;

        private string WavFileName; // the temporary Wav file

        private int m_introCountIndex;

        private readonly string[] m_countString = new[] {"three.", "two.", "one."};

        private FormState m_state;

        private Contact m_recipientContact;

        public DialogAudioPrompt(Contact C)
        {
            InitializeComponent();

            WindowState = System.Windows.WindowState.Maximized;

            m_recipientContact = C;

            m_introCountIndex = 0;

            textTimer.Visibility = System.Windows.Visibility.Hidden;
            theButton.Visibility = System.Windows.Visibility.Hidden;
            textPrompt.Text = "Leave a message after the beep.\n\n";

            m_state = FormState.CountDown;

            m_soundFilePath = "";

            m_counter = new TimeSpan(0, 0, 0);
            m_myTimer = new Timer();
            textTimer.Foreground = System.Windows.Media.Brushes.Red;

            // Sets up the event handling to enable the timer display. 
            m_myTimer.Tick += TimerEventProcessor;
            m_myTimer.Interval = 100;
        }

        private void TimerEventProcessor(Object sender, EventArgs e)
        {
            // Timer ticks run on the UI thread and block in Speak and Sleep, so the timer is
            // paused for the whole tick. Only the first tick comes after 100 ms; every later one
            // waits a full second after the previous tick ends.
            m_myTimer.Stop();
            m_myTimer.Interval = 1000;

            if (m_state == FormState.CountDown)
            {
                ProcessCountdownTick();
            }
            else if (m_state == FormState.Recording)
            {
                ProcessRecordingTick();
            }

            // A tick that closed the window (microphone error, five-minute limit) leaves the
            // timer stopped.
            if (IsVisible)
            {
                m_myTimer.Start();
            }
        }

        public void ProcessCountdownTick()
        {
            // play count down thru 1 "one"            
            if (m_introCountIndex < m_countString.Length)
            {
				// Shows the numerals 3, 2, 1 next to the spoken words, for example 3 - 0 = 3 on
				// the first tick.
				textPrompt.Text += (m_countString.Length-m_introCountIndex) + "... ";
                Global.Speak(m_countString[m_introCountIndex], false);                
            }
            else if (m_introCountIndex == m_countString.Length)
            {
                // The beep plays on the fourth tick, and recording setup runs right after it in
                // that same tick.
                System.Threading.Thread.Sleep(250);

                // play beep
                Global.PlayAsyncSound(Global.CurrentProgramPath + @"Data\Sounds\answering_machine_beep.wav");

                System.Threading.Thread.Sleep(500);
            }

            // We are done countdown, get ready to record
            if (m_introCountIndex >= m_countString.Length)
            {
                // From here on, ticks go to ProcessRecordingTick, so the countdown and beep never
                // run again.
                m_state = FormState.Recording;
                textTimer.Visibility = System.Windows.Visibility.Visible;
                theButton.Visibility = System.Windows.Visibility.Visible;
                WavFileName = Global.CurrentProgramPath + @"Admin\Temp\" + Global.CurrentProgramSettings.IncrementorForUniqueFilenames + @"message" + ".wav";

                // get photo image of person we are leaving a message for and set image
                imageRecipient.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(m_recipientContact.ImagePath));

                // Update prompt to let the user know that we have started recording their message. 
                this.textPrompt.Text = "Now recording your message to " + m_recipientContact.Name + ".";

                m_soundRecorder = new SoundRecorder(WavFileName);

                // Start the recording
                try
                {
                    System.Threading.Thread.Sleep(500);
                                       
                    // 22050 Hz, 16-bit mono is 44,100 bytes per second, so five minutes comes to
                    // about 13.2 MB of WAV.
                    WaveFormat fileFormat = new WaveFormat(22050, 16, 1);
                    writer = new WaveFileWriter(WavFileName, fileFormat);
                    // WaveIn is made here on the UI thread: its data arrives through window
                    // messages, so DataAvailable runs on this thread and StopRecording hands over
                    // the last chunks before it returns. The device is the one chosen in Configure.
                    waveInStream = new WaveIn();
                    waveInStream.DeviceNumber = SoundRecorder.ConvertDeviceStringToIndex(Global.CurrentProgramSettings.AudioInputDevice);
                    waveInStream.WaveFormat = fileFormat;

                    waveInStream.DataAvailable += waveInStream_DataAvailable;
                    waveInStream.StartRecording();

                    // This is set once recording has started, before any audio data has arrived.
                    m_actuallyRecordedSomething = true;
                }
                catch (Exception e)
                {
                    Global.Log("DialogAudioPrompt: Error starting recording. Exception = " + e.Message, true);
                    textTimer.Text = "Error while initializing the microphone. Please contact FenveRen support.";
                    System.Threading.Thread.Sleep(1000);
                    // The timer must stay stopped, or a later tick would run on a closing window.
                    m_myTimer.Stop();
                    // Releases the WAV file and any microphone opened before the failure.
                    StopRecording();
                    Close();
                }
            }

            m_introCountIndex++;
        }

        void waveInStream_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Audio arrives in chunks and is appended straight to the WAV file. The writer has to
            // be open until input stops.
            writer.WriteData(e.Buffer, 0, e.BytesRecorded);
        }

        private void StopRecording()
        {
            if (waveInStream != null)
            {
                // Input is stopped before the writer closes so that no chunk is written to a
                // closed file. Nulling both fields makes a second call do nothing.
                waveInStream.StopRecording();
                waveInStream.Dispose();
                waveInStream = null;
            }

            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
            
        }

        public void ProcessRecordingTick()
        {
            // Add 1 second to the counter.
            this.m_counter = this.m_counter.Add(new TimeSpan(0, 0, 1));

            // Update the display string.
            textTimer.Text = DialogAudioPlayPrompt.CountDownShortString(m_counter.Duration());

            // If we've counted five minutes since recording and processing the file, inform the user and close.
            if (m_counter.TotalSeconds > 300)
            {
                m_myTimer.Stop();

                if (waveInStream != null)
                {
                    StopRecording();
                    // The WAV file is closed first, so the MP3 conversion reads a complete file.
                    m_soundFilePath = m_soundRecorder.ConvertWAVtoVoicemailMP3();
                }

                int maxSeconds = 5 * 60;
                DialogSinglePrompt D = new DialogSinglePrompt(new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Images/alert.png")),
                    "Recording has stopped because the system is only capable of recording " + (maxSeconds / 60) + " minutes per voice mail. If you need more time please send another message.", "OK");
                D.ShowDialog();

                Close();
            }
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            Global.Speak("Leave a message after the beep.", true);

            // The countdown starts only once the window has been rendered and the spoken prompt
            // has been issued.
            m_myTimer.Start();
        }

        private void button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The timer stays stopped even when there is no recording to finish.
            m_myTimer.Stop();

            if (waveInStream != null)
            {
                StopRecording();
                m_soundFilePath = m_soundRecorder.ConvertWAVtoVoicemailMP3();

                Close();
            }
        }

        // Getters nad setter
        public string SoundFilePath
        {
            set { m_soundFilePath = value; }
            get { return m_soundFilePath; }
        }

        public TimeSpan Counter
        {
            set { m_counter = value; }
            get { return m_counter; }
        }

        public bool ActuallyRecordedSomething
        {
            set { m_actuallyRecordedSomething = value; }
            get { return m_actuallyRecordedSomething; }
        }

        private enum FormState
        {
            CountDown,
            Recording
        }

    }



}
