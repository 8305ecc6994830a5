namespace HTRA_CSharp_Examples
{
    class Program
    {
        /// <summary>
        /// Entry point runs the example constructed here, which is TraceAnalysis_PhaseNoise.
        /// </summary>
        static void Main(string[] args)
        {
            TraceAnalysis_PhaseNoise ExamplePN = new TraceAnalysis_PhaseNoise();
            ExamplePN.Example();
        }
    }
}
