using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PeltaLix.Tests
{
    public class KillerTests
    {
        /// <summary>
        /// Starts copies of sleep under the component's process names. KillService runs "net",
        /// which the stand-in in stubs/ answers on Linux.
        /// </summary>
        [Fact]
        public void KillAllEndsServiceAndScanners()
        {
            string folder = Path.Combine(Path.GetTempPath(), "PeltaLixKiller" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(folder);
            var started = new List<Process>();
            foreach (string name in new[] { "SOLTEVANSvc", "SOLTEVANScan", "SOLTEVANCompat" })
            {
                string program = Path.Combine(folder, name);
                File.Copy("/bin/sleep", program, true);
                Process.Start("chmod", "+x " + program).WaitForExit();
                started.Add(Process.Start(program, "120"));
            }

            Killer.KillAll();

            foreach (Process proc in started)
                Assert.True(proc.WaitForExit(5000), proc.StartInfo.FileName + " still runs");
            Directory.Delete(folder, true);
        }
    }
}
