using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TubeStandIn;
using Xunit;

namespace FENVOZO.XRaySource.Tests
{
    public class ExampleTests
    {
        /// <summary>
        /// The example, run as README shows against a stand-in CP tube, drives one exposure and
        /// then ends by itself: the drivers' threads don't keep a host process alive.
        /// </summary>
        [Fact]
        public async Task ExampleExposesAndEnds()
        {
            string example = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "example", "bin", "Debug", "net10.0-windows", "Example.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { example, "CP", new Tube("CP", "CP160B").Open(), "100", "0.4", "30" });
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                bool ended = process.WaitForExit(60000);
                if (!ended)
                {
                    process.Kill();
                }
                Assert.True(ended, "The example did not end");
                string text = await output;
                Assert.Contains("Started: Model=CP160B IsConnected=True KV=100 MA=0.4 ExpTime=30 XRayOn=True", text);
                Assert.Contains("Stopped: Model=CP160B IsConnected=True KV=100 MA=0.4 ExpTime=30 XRayOn=False", text);
            }
        }
    }
}
