/*
 * Runs the service executable under mono as a child process and checks its pipe protocol through
 * both the provider singleton and a raw pipe client. WithService writes the card list to a temp
 * file and passes its path in an environment variable. It then waits for the first output line to
 * contain "started" and runs the test body. Finally it closes standard input and requires the
 * process to exit with code 0 within 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RalleLor;
using Utilities.NamedPipes;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// The RalleLor service program (part 010, its Worker in the service host stand-in) and its
    /// client (part 009) over the real "rallelor" pipe, with two cards in the device stand-in's
    /// list: E: supports sanitize, F: does not. One class, so no two services run at once.
    /// </summary>
    public class RalleLorServiceTests
    {
        private static async Task WithService(Func<Task> test)
        {
            var cards = Path.Combine(Path.GetTempPath(), "rallelor-cards.txt");
            // Each line holds a device path, a drive letter and 1 or 0 for sanitize support; the
            // doubled backslashes are C# escaping, so the first line reads \\.\PHYSICALDRIVE1 E:
            // 1.
            File.WriteAllText(cards, "\\\\.\\PHYSICALDRIVE1 E: 1\n\\\\.\\PHYSICALDRIVE2 F: 0\n");
            var start = new ProcessStartInfo("mono", "RalleLorService.exe")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["RALLELOR_CARDS"] = cards;
            var service = Process.Start(start);
            try
            {
                // Blocks on the first output line, so the test body runs only after the service
                // reports it has started; a null line from an early exit fails the assertion.
                Assert.Contains("started", service.StandardOutput.ReadLine());
                await test();
            }
            finally
            {
                // Closing standard input is the shutdown signal; it sits in finally so a failing
                // test still stops the service, while the exit code below is only checked when the
                // body passed.
                service.StandardInput.Close();
                Assert.True(service.WaitForExit(30000));
            }
            Assert.Equal(0, service.ExitCode);
        }

        [Fact]
        public async Task ServiceRunsUntilStandardInputClosesAndIsSeenStartedMeanwhile()
        {
            await WithService(() =>
            {
                Assert.Equal(ServiceState.Started, RalleLorProvider.Instance.ServiceState);
                return Task.CompletedTask;
            });
            // The service has exited by now, and the same provider instance that reported Started
            // must now report ERROR.
            Assert.Equal(ServiceState.ERROR, RalleLorProvider.Instance.ServiceState);
        }

        [Fact]
        public async Task GetDevicesGivesEachCardsDriveAndSanitizeSupport()
        {
            await WithService(async () =>
            {
                await RalleLorProvider.Instance.GetDevicesAsync();
                Assert.True(RalleLorProvider.Instance.SupportsRalleLorFeatures("E:"));
                Assert.False(RalleLorProvider.Instance.SupportsRalleLorFeatures("F:"));
                // G: appears in no card line, so an unknown drive also reports no support.
                Assert.False(RalleLorProvider.Instance.SupportsRalleLorFeatures("G:"));

                // A raw client on the same pipe name checks the wire format: a GetDevices request
                // is answered with a drive-to-support dictionary matching the card file.
                var client = new PipeClient("rallelor");
                await client.WaitForConnectionAsync("GetDevices");
                var devices = await client.RecieveMessageAsync<Dictionary<string, bool>>();
                client.Close();
                Assert.Equal(new Dictionary<string, bool> { ["E:"] = true, ["F:"] = false }, devices);
            });
        }

        [Fact]
        public async Task SanitizeDeviceAnswersTrueOnlyForAListedCardThatSupportsItAndFalseWithNoService()
        {
            var results = new List<bool>();
            // Collects each SanitizeFinished result in order, so the expected array checks both
            // how many events fired and which ones succeeded.
            EventHandler<bool> finished = (sender, sanitized) => results.Add(sanitized);
            RalleLorProvider.Instance.SanitizeFinished += finished;
            try
            {
                await WithService(async () =>
                {
                    await RalleLorProvider.Instance.GetDevicesAsync();
                    await RalleLorProvider.Instance.SanitizeDeviceAsync("E:");
                    await RalleLorProvider.Instance.SanitizeDeviceAsync("F:");
                    // Z: is not in the card list at all.
                    await RalleLorProvider.Instance.SanitizeDeviceAsync("Z:");
                });
                // Runs after the service has exited, so the fourth result, false, shows that a
                // request with no service still raises the event.
                await RalleLorProvider.Instance.SanitizeDeviceAsync("E:");
            }
            finally
            {
                // The provider is a singleton shared by every test, so a handler left attached
                // would keep adding to this list.
                RalleLorProvider.Instance.SanitizeFinished -= finished;
            }
            Assert.Equal(new[] { true, false, false, false }, results);
        }
    }
}
