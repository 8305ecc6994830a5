// The sweep jobs, SWP_GetSpectrum_Standard and ASG_CWOutput, through the program's start.
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace HTRA_CSharp_Examples.Tests
{
    public class SweepTests
    {
        [Fact]
        public void StitchedTracesReadTheSignalAtTheirFirstPoint()
        {
            using ExampleRun run = new ExampleRun("SWP_GetSpectrum_Standard", ("HTRA_SIGNAL_HZ", "500e6"), ("HTRA_SIGNAL_DBM", "-30"));
            // Only traces whose first point is at 500000000, the signal's own frequency, match,
            // and the level printed after two spaces is captured.
            Regex trace = new Regex(@"Get the full spectrum data  500000000  (\S+)");
            // Waiting for three matches checks that the sweep keeps repeating rather than printing
            // a single trace.
            Assert.True(run.WaitFor(output => trace.Matches(output).Count >= 3), run.Output);
            Assert.Contains("Device is opened successfully\nconfiguration delievery succeeded\n", run.Output);
            Assert.All(trace.Matches(run.Output).Select(line => double.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture)),
                level => Assert.InRange(level, -30.5, -29.5));
        }

        [Fact]
        public void WithNoDeviceTheSweepEndsWithItsError()
        {
            using ExampleRun run = new ExampleRun("SWP_GetSpectrum_Standard", ("HTRA_DEVICE_MODEL", "0"));
            Assert.True(run.WaitForExit());
            // Trim drops the newline that Collect adds, so this error has to be the only thing the
            // program printed.
            Assert.Equal("Error - Check the device power supply, data cable connection and driver installation", run.Output.Trim());
        }

        [Fact]
        public void CWOutputSetsTheGeneratorThenSweeps()
        {
            using ExampleRun run = new ExampleRun("ASG_CWOutput");
            // The generator's setting goes to standard error rather than standard output, so the
            // wait watches Errors.
            Assert.True(run.WaitFor(_ => run.Errors.Contains("ASG")), run.Output + run.Errors);
            Assert.Contains("Device is opened successfully", run.Output);
            Assert.Equal("ASG RF1 CW 1510.000 MHz -20.00 dBm", run.Errors.Trim());
            // False here means the program is still running a second after setting the generator;
            // Dispose then kills it.
            Assert.False(run.WaitForExit(1));
        }
    }
}
