/*
 * Picks one example by an exact, case-sensitive match on the first command-line argument, creates
 * a new instance of that example class and calls its entry method. Any name that does not match
 * prints the list of valid names and runs nothing.
 */
namespace HTRA_CSharp_Examples
{
    class Program
    {
        /// <summary>
        /// Entry point runs the example named by the first argument; with none it runs
        /// TraceAnalysis_PhaseNoise.
        /// </summary>
        static void Main(string[] args)
        {
            // Only the first argument is read, and any further arguments are ignored.
            switch (args.Length > 0 ? args[0] : "TraceAnalysis_PhaseNoise")
            {
                case "ASG_CWOutput":
                    new ASG_CWOutput().Example();
                    break;
                case "DET_GetPowerTrace_Standard":
                    new DET_GetPowerTrace_Standard().Example();
                    break;
                // Both demodulation names share the Demodulation class but call different methods
                // on it, not an Example method.
                case "DSP_FMDemod":
                    new Demodulation().DSP_FMDemod();
                    break;
                case "DSP_AMDemod":
                    new Demodulation().DSP_AMDemod();
                    break;
                case "Device_GetDeviceInfo":
                    new Device_GetDeviceInfo().Example();
                    break;
                case "SWP_GetSpectrum_Standard":
                    new SWP_GetSpectrum_Standard().Example();
                    break;
                case "TraceAnalysis_PhaseNoise":
                    TraceAnalysis_PhaseNoise ExamplePN = new TraceAnalysis_PhaseNoise();
                    ExamplePN.Example();
                    break;
                default:
                    // Because matching is case-sensitive, an argument such as "dsp_fmdemod" ends
                    // up here.
                    System.Console.WriteLine("Examples: ASG_CWOutput, DET_GetPowerTrace_Standard, DSP_FMDemod, DSP_AMDemod, Device_GetDeviceInfo, SWP_GetSpectrum_Standard, TraceAnalysis_PhaseNoise");
                    break;
            }
        }
    }
}
