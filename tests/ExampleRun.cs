// Starts the built example program as a user does, with its settings in the environment, collects
// what it prints and ends it by its process id.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace HTRA_CSharp_Examples.Tests
{
    sealed class ExampleRun : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        readonly StringBuilder errors = new StringBuilder();

        // A null example starts the program with no name, as its default.
        public ExampleRun(string example, params (string Name, string Value)[] settings)
        {
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HTRA_CSharp_Examples.dll"));
            if (example != null)
            {
                start.ArgumentList.Add(example);
            }
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            foreach (string name in new[] { "HTRA_DEVICE_MODEL", "HTRA_SIGNAL_HZ", "HTRA_SIGNAL_DBM", "HTRA_SIGNAL_AUDIO_HZ", "HTRA_SIGNAL_FM_DEV_HZ", "HTRA_SIGNAL_AM_DEPTH", "WAVEOUT_FILE" })
            {
                start.Environment.Remove(name);
            }
            foreach ((string name, string value) in settings)
            {
                start.Environment[name] = value;
            }
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, line) => Collect(output, line.Data);
            process.ErrorDataReceived += (_, line) => Collect(errors, line.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        // Adds a line the program printed; null marks the end of its output.
        static void Collect(StringBuilder text, string line)
        {
            lock (text)
            {
                if (line != null)
                {
                    text.Append(line).Append('\n');
                }
            }
        }

        public string Output { get { lock (output) { return output.ToString(); } } }

        public string Errors { get { lock (errors) { return errors.ToString(); } } }

        public int ExitCode => process.ExitCode;

        // Waits until what the program printed satisfies done, or it ends, or the time is up.
        public bool WaitFor(Func<string, bool> done, int seconds = 30)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done(Output))
            {
                if (process.HasExited)
                {
                    process.WaitForExit();
                    return done(Output);
                }
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        // Waits for the program to end by itself, with all it printed read.
        public bool WaitForExit(int seconds = 30)
        {
            if (!process.WaitForExit(seconds * 1000))
            {
                return false;
            }
            process.WaitForExit();
            return true;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.WaitForExit();
            process.Dispose();
        }
    }
}
