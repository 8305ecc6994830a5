// The demodulation jobs, DSP_FMDemod and DSP_AMDemod, through the program's start: the tone they
// play, in the sound file that the stand-in sound output writes.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HTRA_CSharp_Examples.Tests
{
    public class DemodulationTests
    {
        const int AudioRate = 240000;

        // The 16-bit samples of the sound file, once it holds at least the given seconds of audio.
        static short[] Audio(ExampleRun run, string file, double seconds)
        {
            Assert.True(run.WaitFor(_ => new FileInfo(file).Length >= seconds * AudioRate * 2), run.Output);
            using FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] bytes = new byte[(int)(seconds * AudioRate) * 2];
            stream.ReadExactly(bytes);
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        // The strongest frequency from 100 Hz to 5 kHz, in 10 Hz steps (Goertzel).
        static int StrongestFrequency(short[] samples)
        {
            return Enumerable.Range(10, 491).Select(step => step * 10).MaxBy(frequency =>
            {
                double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / AudioRate), s1 = 0, s2 = 0;
                foreach (short sample in samples)
                {
                    double s0 = sample + coefficient * s1 - s2;
                    s2 = s1;
                    s1 = s0;
                }
                return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
            });
        }

        static (string, string)[] Signal(string frequency, string level, string file, (string, string) modulation)
        {
            return new[] { ("HTRA_SIGNAL_HZ", frequency), ("HTRA_SIGNAL_DBM", level), ("WAVEOUT_FILE", file), modulation };
        }

        [Fact]
        public void FMDemodPlaysTheModulatingTone()
        {
            string file = Path.GetTempFileName();
            using ExampleRun run = new ExampleRun("DSP_FMDemod", Signal("101.1e6", "-50", file, ("HTRA_SIGNAL_FM_DEV_HZ", "75000")));
            short[] tone = Audio(run, file, 1.5)[(AudioRate * 1)..];
            Assert.Contains("Device is opened successfully\nconfiguration delievery succeeded\n", run.Output);
            Assert.Equal(1000, StrongestFrequency(tone));
            // 75 kHz deviation over the example's 280000 is about a quarter of full scale.
            Assert.InRange(tone.Max(sample => Math.Abs((int)sample)) / 32767.0, 0.2, 0.33);
            File.Delete(file);
        }

        [Fact]
        public void AMDemodPlaysTheModulatingTone()
        {
            string file = Path.GetTempFileName();
            using ExampleRun run = new ExampleRun("DSP_AMDemod", Signal("97.6e6", "-50", file, ("HTRA_SIGNAL_AM_DEPTH", "0.5")));
            short[] tone = Audio(run, file, 1.5)[(AudioRate * 1)..];
            Assert.Contains("Device is opened successfully\nconfiguration delievery succeeded\n", run.Output);
            Assert.Equal(1000, StrongestFrequency(tone));
            File.Delete(file);
        }

        [Fact]
        public void AToneBeyondFullScaleIsClippedNotWrapped()
        {
            string file = Path.GetTempFileName();
            using ExampleRun run = new ExampleRun("DSP_AMDemod", Signal("97.6e6", "-45", file, ("HTRA_SIGNAL_AM_DEPTH", "1")));
            short[] tone = Audio(run, file, 1.5)[(AudioRate * 1)..];
            // The example's scale of 28 takes a full-depth tone past full scale: its peaks clip, not wrap.
            Assert.True(tone.Count(sample => sample == short.MaxValue || sample == short.MinValue) > tone.Length / 100);
            File.Delete(file);
        }

        [Fact]
        public void ASignalAboveTheReferenceLevelWarnsOfSaturation()
        {
            using ExampleRun run = new ExampleRun("DSP_FMDemod", ("HTRA_SIGNAL_HZ", "101.1e6"), ("HTRA_SIGNAL_DBM", "-30"));
            Assert.True(run.WaitFor(output => output.Contains("Status = -12")), run.Output);
            Assert.Contains("configuration delievery succeeded\nWARNING - IF saturation is recommended to be reconfigured, reference level <= signal power\nStatus = -12\n", run.Output);
        }
    }
}
