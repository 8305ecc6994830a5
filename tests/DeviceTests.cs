// The device-identity job, Device_GetDeviceInfo, through the program's start.
using Xunit;

namespace HTRA_CSharp_Examples.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void DeviceInfoNamesTheAttachedModel()
        {
            using ExampleRun run = new ExampleRun("Device_GetDeviceInfo", ("HTRA_DEVICE_MODEL", "94"));
            Assert.True(run.WaitForExit());
            string output = run.Output;
            Assert.Matches(@"htra_api version: \d+\.\d+\.\d+", output);
            Assert.Contains("Device_Open: 0", output);
            Assert.Matches(@"BusSpeed: \d+", output);
            // With HTRA_DEVICE_MODEL set to 94, the model line gives that number, then the model's
            // name after a comma.
            Assert.Contains("Model: 94,N400 R2V2", output);
            // The UID must be uppercase hex digits running up to the line break, which may or may
            // not carry a carriage return.
            Assert.Matches(@"DeviceInfo\.DeviceUID: [0-9A-F]+\r?\n", output);
            Assert.Matches(@"MCU Firmware: \d+\.\d+\.\d+", output);
            Assert.Matches(@"FPGA Firmware: \d+\.\d+\.\d+", output);
            Assert.Matches(@"Device Temperature: -?\d+(\.\d+)?℃", output);
        }

        [Fact]
        public void WithNoDeviceTheModelPrintsAsUnknown()
        {
            using ExampleRun run = new ExampleRun("Device_GetDeviceInfo", ("HTRA_DEVICE_MODEL", "0"));
            Assert.True(run.WaitForExit());
            Assert.Equal(0, run.ExitCode);
            // With model 0 the open returns -1, yet the program still prints a bus speed of 0 and
            // an Unknown model, then exits with 0.
            Assert.Contains("Device_Open: -1\nBusSpeed: 0\nModel: 0,Unknown\n", run.Output);
        }
    }
}
