// The detector job, DET_GetPowerTrace_Standard, through the program's start.
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace HTRA_CSharp_Examples.Tests
{
    public class DetectorTests
    {
        [Fact]
        public void PrintsOnePacketOfPowerThenEndsOnTheTimeOut()
        {
            using ExampleRun run = new ExampleRun("DET_GetPowerTrace_Standard", ("HTRA_SIGNAL_HZ", "1e9"), ("HTRA_SIGNAL_DBM", "-30"));
            // WaitForExit gives false if the program has not ended within 30 seconds, and that
            // fails the test with everything it printed so far as the message.
            Assert.True(run.WaitForExit(), run.Output);
            Assert.Equal(0, run.ExitCode);
            string[] lines = run.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Assert.Equal(new[] { "Device is opened successfully", "configuration delievery succeeded" }, lines.Take(2));
            Assert.Equal(new[] { "Warning - Get data timed out, check if the trigger source is triggered normally", "Status = -10" }, lines.TakeLast(2));
            // The power values are whatever lies between the two opening lines and the timeout's
            // two closing lines, and the next line lets there be 1000 to 8192 of them.
            string[] packet = lines.Skip(2).SkipLast(2).ToArray();
            Assert.InRange(packet.Length, 1000, 8192);
            // Each value is parsed with the invariant culture, so a decimal point reads the same
            // on any machine, and a -30 dBm signal must read within half a dB of -30.
            Assert.All(packet, line => Assert.InRange(double.Parse(line, CultureInfo.InvariantCulture), -30.5, -29.5));
        }

        [Fact]
        public void ASignalAboveTheReferenceLevelEndsOnSaturation()
        {
            using ExampleRun run = new ExampleRun("DET_GetPowerTrace_Standard", ("HTRA_SIGNAL_HZ", "1e9"), ("HTRA_SIGNAL_DBM", "5"));
            Assert.True(run.WaitForExit(), run.Output);
            // At 5 dBm the program must stop right after the saturation warning and its -12
            // status, with nothing printed after them.
            Assert.EndsWith("configuration delievery succeeded\nWARNING - IF saturation is recommended to be reconfigured, reference level <= signal power\nStatus = -12\n",
                run.Output);
        }
    }
}
