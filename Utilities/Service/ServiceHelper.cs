using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Utilities.Service
{
    /// <summary>
    /// Answers about a Windows service from its key under the services key of the local machine:
    /// written when it is installed, with the program's path in ImagePath, and holding the id of its
    /// process while the service host runs it.
    /// </summary>
    public static class ServiceHelper
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        public static bool IsInstalled(string serviceName)
        {
            return GetValue(serviceName, "ImagePath") != null;
        }

        public static bool IsRunning(string serviceName)
        {
            if (!(GetValue(serviceName, "ProcessId") is int processId))
                return false;
            try
            {
                return !Process.GetProcessById(processId).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the installed service's program unless it runs, and waits until it does.
        /// </summary>
        public static async Task StartAsync(string serviceName, int timeoutMilliseconds)
        {
            if (IsRunning(serviceName))
                return;

            var imagePath = GetValue(serviceName, "ImagePath") as string ?? throw new InvalidOperationException($"Service '{serviceName}' is not installed");
            // Its standard input stays open while this program runs, as a service's host needs.
            Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = false, RedirectStandardInput = true });

            var waited = Stopwatch.StartNew();
            while (!IsRunning(serviceName))
            {
                if (waited.ElapsedMilliseconds > timeoutMilliseconds)
                    throw new TimeoutException($"Service '{serviceName}' did not start within {timeoutMilliseconds} ms");
                await Task.Delay(50);
            }
        }

        private static object GetValue(string serviceName, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName))
                return key?.GetValue(name);
        }
    }
}
