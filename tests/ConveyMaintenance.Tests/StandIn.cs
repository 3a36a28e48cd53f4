using System;
using System.Diagnostics;
using System.IO;

namespace ConveyMaintenance.Tests
{
    /// <summary>Runs the module stand-in (stubs/ConveyModules) on a data file of the test's own.</summary>
    sealed class StandIn : IDisposable
    {
        public readonly string DataFile = Path.GetTempFileName();
        readonly Process process;

        public StandIn(string data)
        {
            File.WriteAllText(DataFile, data);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConveyModules.exe") + "\" \"" + DataFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The stand-in says "Serving" once its ports are open.
            string line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Serving")) throw new InvalidOperationException("The stand-in did not start");
        }

        public void Stop()
        {
            // Dispose calls Stop even after a test already did; the HasExited check skips Kill
            // then.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            File.Delete(DataFile);
        }
    }
}
