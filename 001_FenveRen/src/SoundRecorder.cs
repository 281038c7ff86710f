using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace FenveRen
{
    /// <summary>
    /// Works on the WAV files that DialogAudioPrompt and the Configure audio test record through
    /// NAudio's WaveIn: turns them into MP3 files with lame.exe, reads their length, and lists the
    /// recording devices. It also reads and sets the program's wave output volume.
    /// </summary>
    public class SoundRecorder
    {
        [DllImport("winmm.dll")]
        private static extern int waveOutGetVolume(IntPtr hwo, out uint dwVolume);

        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        private string m_wavFile; // the temporary WAV file of the recording

        public SoundRecorder(string wavFile)
        {
            m_wavFile = wavFile;
        }

        /// <summary>
        /// Encodes the recording as the MP3 that is attached to the voicemail and returns the MP3's
        /// full path. The WAV file must be closed first.
        /// </summary>
        public string ConvertWAVtoVoicemailMP3()
        {
            ConvertWAVtoMP3(m_wavFile);
            return ConvertWAVFileNametoMP3FileName(m_wavFile);
        }

        /// <summary>
        /// The MP3 is written next to the WAV under the same name, e.g. Admin\Temp\message.wav
        /// becomes Admin\Temp\message.mp3.
        /// </summary>
        public static string ConvertWAVFileNametoMP3FileName(string wavFile)
        {
            return Path.ChangeExtension(wavFile, ".mp3");
        }

        /// <summary>
        /// Runs lame.exe from Binaries\Bin_utils with SOUND_MP3_ENCODER_OPTIONS and waits at most
        /// SOUND_MAX_TIME_TO_WAIT_FOR_MP3_CONVERSION_MS for it to finish.
        /// </summary>
        public static void ConvertWAVtoMP3(string wavFile)
        {
            string mp3File = ConvertWAVFileNametoMP3FileName(wavFile);
            string encoder = Global.CurrentProgramPath + ProgramSettings.UTILS_DIRECTORY + ProgramSettings.SOUND_MP3_ENCODER_EXE_NAME;

            try
            {
                Process lame = new Process();
                lame.StartInfo.FileName = encoder;
                lame.StartInfo.Arguments = ProgramSettings.SOUND_MP3_ENCODER_OPTIONS + " \"" + wavFile + "\" \"" + mp3File + "\"";
                lame.StartInfo.UseShellExecute = false;
                lame.StartInfo.CreateNoWindow = true;
                lame.Start();

                if (!lame.WaitForExit(ProgramSettings.SOUND_MAX_TIME_TO_WAIT_FOR_MP3_CONVERSION_MS))
                {
                    Global.Log("SoundRecorder: " + encoder + " did not finish " + mp3File + " within " + ProgramSettings.SOUND_MAX_TIME_TO_WAIT_FOR_MP3_CONVERSION_MS + " ms.", true);
                }
            }
            catch (Exception e)
            {
                Global.Log("SoundRecorder: Error converting " + wavFile + " to MP3 with " + encoder + ". Exception = " + e.Message, true);
            }
        }

        /// <summary>
        /// The length of a WAV file in milliseconds, never less than 1: Configure uses twice this
        /// as a timer interval, which must be above 0. An unreadable file also gives 1.
        /// </summary>
        public static int GetDurationMS(string wavFile)
        {
            int durationMS = 0;
            try
            {
                using (WaveFileReader reader = new WaveFileReader(wavFile))
                {
                    durationMS = (int)reader.TotalTime.TotalMilliseconds;
                }
            }
            catch (Exception e)
            {
                Global.Log("SoundRecorder: Could not read the length of " + wavFile + ". Exception = " + e.Message, true);
            }

            return Math.Max(durationMS, 1);
        }

        /// <summary>
        /// The names of the recording devices, in NAudio's device number order.
        /// </summary>
        public static List<string> GetRecordDeviceDescriptions()
        {
            List<string> descriptions = new List<string>();
            for (int i = 0; i < WaveIn.DeviceCount; i++)
            {
                descriptions.Add(WaveIn.GetCapabilities(i).ProductName);
            }
            return descriptions;
        }

        /// <summary>
        /// The device number of the recording device with this name. An unknown or empty name gives
        /// device 0, the first one.
        /// </summary>
        public static int ConvertDeviceStringToIndex(string deviceDescription)
        {
            int index = GetRecordDeviceDescriptions().IndexOf(deviceDescription);
            if (index < 0)
            {
                return 0;
            }
            return index;
        }

        /// <summary>
        /// The program's wave output volume from 0 to 100, read from the left channel.
        /// </summary>
        public static double GetVolume()
        {
            uint volume;
            waveOutGetVolume(IntPtr.Zero, out volume);
            return (volume & 0xFFFF) * 100.0 / 0xFFFF;
        }

        /// <summary>
        /// Sets both channels of the program's wave output volume, from 0 to 100.
        /// </summary>
        public static void SetVolume(double volume)
        {
            uint level = (uint)Math.Round(volume * 0xFFFF / 100.0);
            waveOutSetVolume(IntPtr.Zero, (level << 16) | level);
        }
    }
}
