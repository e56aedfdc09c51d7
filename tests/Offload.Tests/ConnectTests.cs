/*
 * Runs the Connect client against a separate server process started under Mono, whose log file,
 * kept in a per-test temp folder, the tests read for request lines such as "POST /clients" and
 * "PUT /transfers/<id>". The constructor picks a free loopback port, starts the server on it and
 * waits for its first line on standard error. Dispose shuts the server down and deletes the
 * folder. Tests poll Log() until the expected line appears or a timeout passes, then assert on the
 * lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrateNix;
using FenleNex.Win.SharedDependencies.Connect;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// Transfer progress reported to the Connect server stand-in, which logs every call.
    /// </summary>
    public class ConnectTests : IDisposable
    {
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "connect-" + Guid.NewGuid().ToString("N"));
        private readonly string m_Log;
        private readonly string m_Url;
        private readonly Process m_Server;

        public ConnectTests()
        {
            Directory.CreateDirectory(m_Root);
            m_Log = Path.Combine(m_Root, "server.log");
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the server process can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_Url = $"http://127.0.0.1:{port}/";
            m_Server = Process.Start(new ProcessStartInfo("mono", $"ConnectServer.exe {port} \"{m_Log}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // The constructor returns only after the server writes its first line to standard
            // error; there is no other wait before tests send requests.
            m_Server.StandardError.ReadLine();
        }

        public void Dispose()
        {
            // Closing standard input is the only signal sent to the server; the result of the
            // 10-second wait is not checked, and the folder, log included, is deleted afterwards.
            m_Server.StandardInput.Close();
            m_Server.WaitForExit(10000);
            Directory.Delete(m_Root, true);
        }

        /// <summary>
        /// Until the server first writes the log file, this returns an empty array instead of
        /// throwing, so the polling loops can start at once.
        /// </summary>
        private string[] Log() => File.Exists(m_Log) ? File.ReadAllLines(m_Log) : new string[0];

        [Fact]
        public void TheQueueKeepsOnlyTheLatestProgressOfATransferAndDropsItAtTheEnd()
        {
            var controller = new ConnectController();
            var transfer = Guid.NewGuid();
            controller.CreateClient("Hedge", "test", Guid.NewGuid(), string.Empty, m_Url);

            // Five PROCESSING updates for one transfer, uploaded 1 to 5 of 5, are issued back to
            // back; the asserts below require that queued entries for the same transfer are
            // replaced, so at most one of them reaches the server.
            for (var uploaded = 1; uploaded <= 5; uploaded++)
            {
                controller.UpdateTransfer(transfer, "dst", 5, uploaded, 0, 0, uploaded, TransferStatus.PROCESSING);
            }
            controller.UpdateTransfer(transfer, "dst", 5, 5, 0, 0, 6, TransferStatus.SUCCEEDED);

            // Waits up to 30 seconds for this transfer's SUCCEEDED line; only then are its PUT
            // lines collected and checked.
            Assert.True(SpinWait.SpinUntil(() => Log().Any(line => line.Contains(transfer.ToString()) && line.Contains("SUCCEEDED")), 30000));
            var updates = Log().Where(line => line.StartsWith("PUT /transfers/" + transfer)).ToList();
            Assert.Contains("SUCCEEDED", updates.Last());
            Assert.True(updates.Count(line => line.Contains("PROCESSING")) <= 1);
            // The third update is the one carrying uploadSize 3 in its JSON body, so its absence
            // shows it was superseded while waiting.
            Assert.DoesNotContain(updates, line => line.Contains("\"uploadSize\":3,"));
        }

        [Fact]
        public void CallsAfterTheTransfersWereCancelledDoNotThrow()
        {
            var controller = new ConnectController();
            controller.CreateClient("Hedge", "test", Guid.NewGuid(), string.Empty, m_Url);
            // Cancelling with nothing queued still returns true.
            Assert.True(controller.CancelTransfers());
            // The worker ends just after it releases the cancel.
            Thread.Sleep(500);

            // Once the worker has ended, a later update must not throw, and a second cancel must
            // still return true.
            controller.UpdateTransfer(Guid.NewGuid(), "dst", 5, 5, 0, 0, 1, TransferStatus.SUCCEEDED);
            Assert.True(controller.CancelTransfers());
        }

        [Fact]
        public void AServiceThatDropsEveryCallIsCalledAtTheRateLimitsPace()
        {
            // The service takes each connection and closes it without an answer, so every call fails.
            var service = new TcpListener(IPAddress.Loopback, 0);
            service.Start();
            var controller = new ConnectController();
            controller.CreateClient("Hedge", "test", Guid.NewGuid(), string.Empty, $"http://127.0.0.1:{((IPEndPoint)service.LocalEndpoint).Port}/");
            // A single PROCESSING update gives the client something to send; because every attempt
            // fails, the client sends it again, and the loop below counts those attempts.
            controller.UpdateTransfer(Guid.NewGuid(), "dst", 5, 1, 0, 0, 1, TransferStatus.PROCESSING);

            var calls = 0;
            var watch = Stopwatch.StartNew();
            // Pending() is polled every 10 ms, so the loop never blocks in AcceptTcpClient and
            // ends on time after 3 seconds; each accepted connection counts as one call.
            while (watch.ElapsedMilliseconds < 3000)
            {
                if (service.Pending())
                {
                    service.AcceptTcpClient().Close();
                    calls++;
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            service.Stop();
            // The listener is stopped before cancelling, so later attempts are refused rather than
            // counted; the range 1 to 5 over 3 seconds leaves slack around roughly three calls.
            controller.CancelTransfers();

            // One call a second (the default rate limit of 60).
            Assert.InRange(calls, 1, 5);
        }

        [Fact]
        public void ATransferFromTheStartRegistersItsClientAndReportsItsEndState()
        {
            var source = Path.Combine(m_Root, "A001");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "clip.mov"), "clip");
            var destination = Path.Combine(m_Root, "dst");
            Directory.CreateDirectory(destination);
            // The client's URL is stored in the Connect setting's ReleaseType value; both values
            // are set before the start process runs and reset in finally even if it fails.
            var connect = SettingProvider.Instance.GetSetting("Connect");
            connect.SetValue(true, "Enabled");
            connect.SetValue(m_Url, "ReleaseType");
            // Mono writes the registry to its files a little later; the start reads them at once.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Hedge\Connect", true))
            {
                key.Flush();
            }
            try
            {
                var start = new ProcessStartInfo("mono", $"OffloadStart.exe \"{source}\" \"{destination}\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                };
                // MONO_IOMAP=all has Mono map Windows-style paths, ignoring letter case and
                // accepting backslashes.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var process = Process.Start(start))
                {
                    Assert.True(process.WaitForExit(60000));
                }
            }
            finally
            {
                connect.SetValue(false, "Enabled");
                connect.SetValue(string.Empty, "ReleaseType");
            }

            // The log's first line must be the client registration, so the server saw POST
            // /clients before any transfer update.
            Assert.True(SpinWait.SpinUntil(() => Log().Any(line => line.StartsWith("PUT /transfers/") && line.Contains("SUCCEEDED")), 30000));
            Assert.StartsWith("POST /clients", Log().First());
        }
    }
}
