using System;
using System.IO;
using NAudio.Wave;
using Xunit;

namespace FenveRen.Tests
{
    // Configure's audio test deletes and plays the MP3 of its recording by the name
    // ConvertWAVFileNametoMP3FileName gives, and stops playback with a timer set to twice
    // GetDurationMS of the WAV, so that length must be the recording's and never 0.
    public class SoundRecorderTests
    {
        private static string WriteWav(int bytesOfSound)
        {
            string wav = Path.Combine(Path.GetTempPath(), "fenveren_sound_" + Guid.NewGuid().ToString("N") + ".wav");
            // The format both recorders use: 22050 Hz, 16-bit mono, 44100 bytes a second.
            using (WaveFileWriter writer = new WaveFileWriter(wav, new WaveFormat(22050, 16, 1)))
            {
                writer.Write(new byte[bytesOfSound], 0, bytesOfSound);
            }
            return wav;
        }

        [Fact]
        public void TheMP3IsNamedAfterTheWAVInTheSameFolder()
        {
            Assert.Equal(@"C:\FenveRen\Admin\Temp\message.mp3", SoundRecorder.ConvertWAVFileNametoMP3FileName(@"C:\FenveRen\Admin\Temp\message.wav"));
        }

        [Fact]
        public void TheDurationIsTheLengthRecorded()
        {
            string wav = WriteWav(44100 * 3 / 2);
            try
            {
                Assert.Equal(1500, SoundRecorder.GetDurationMS(wav));
            }
            finally
            {
                File.Delete(wav);
            }
        }

        [Fact]
        public void AnEmptyRecordingStillGivesAPositiveDuration()
        {
            string wav = WriteWav(0);
            try
            {
                Assert.Equal(1, SoundRecorder.GetDurationMS(wav));
            }
            finally
            {
                File.Delete(wav);
            }
        }
    }
}
