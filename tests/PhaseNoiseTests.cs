// The phase-noise job, TraceAnalysis_PhaseNoise, the program's default, through its start.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HTRA_CSharp_Examples.Tests
{
    public class PhaseNoiseTests
    {
        [Fact]
        public void DefaultExampleReadsPhaseNoiseAtSixOffsets()
        {
            using ExampleRun run = new ExampleRun(null, ("HTRA_SIGNAL_HZ", "1e9"), ("HTRA_SIGNAL_DBM", "-20"));
            Regex value = new Regex(@"\[(\d)\] = (\S+) dBc/Hz");
            Assert.True(run.WaitFor(output => value.Matches(output).Count >= 6), run.Output);
            Assert.StartsWith("设备打开成功\n配置下发成功\n相位噪声 (dBc/Hz):\n", run.Output);
            double[] noise = value.Matches(run.Output).Take(6).Select(line => double.Parse(line.Groups[2].Value, CultureInfo.InvariantCulture)).ToArray();
            // Against the -160 dBm/Hz floor; at 100 Hz the carrier's RBW skirt still weighs in.
            Assert.InRange(noise[0], -137, -135);
            Assert.All(noise.Skip(1), level => Assert.InRange(level, -141, -139));
        }
    }
}
