using System.Diagnostics;

namespace PeltaLix
{
    class Killer
    {
        public static void KillScanners()
        {
            KillProcesses("SOLTEVANScan");
            KillProcesses("SOLTEVANCompat"); 
        }

        /// <summary>
        /// Stops the service through "net stop", waits at most 10 s, then kills whatever service
        /// process remains.
        /// </summary>
        public static void KillService()
        {
            var info = new ProcessStartInfo();
            info.UseShellExecute = true;
            info.FileName = "net";
            info.Arguments = @"stop ""Minotec SystemInfo Service""";
            var proc = Process.Start(info);
            proc.WaitForExit(10000);
            KillProcesses("SOLTEVANSvc"); 
        }

        public static void KillAll()
        {
            // The service is stopped before the scanners.
            KillService();
            KillScanners();
        }

        private static void KillProcesses(string name)
        {
            var procArray = Process.GetProcessesByName(name);
            foreach (var proc in procArray)
            {
                proc.Kill();
            }
        }
    }
}
