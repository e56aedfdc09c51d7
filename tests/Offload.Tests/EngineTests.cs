/*
 * Exercises the transfer engine in two ways. One runs the start program under Mono with source and
 * destination paths and checks its exit code and standard output. The other drives the in-process
 * engine, reached through a static Instance, on the machine's root drive. Settings the start
 * program must see are written through SettingProvider, flushed to Mono's registry files, and
 * reset in finally blocks so later tests see defaults. Engine tests load the drives and wait for
 * them each time, then compare against counts taken before a step or use lower bounds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BrateNix;
using BusinessLogic.Engine;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// The engine as the main program's start (OffloadStart) drives it, run the way the README
    /// says, and the engine's drive lists in this process.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

        public EngineTests()
        {
            // A destination's folder is remembered on its drive and set again on the next start
            // while this is on; each test sets its own destinations.
            SettingProvider.Instance.GetSetting("AutoDestinationEnabled").SetValue(false);
            // Flushed at once so a start process launched right after reads the setting as off.
            Flush("AutoDestinationEnabled");
        }

        /// <summary>
        /// Mono writes the registry to its files a little later; the start reads them at once.
        /// </summary>
        private static void Flush(params string[] settings)
        {
            // Each name is a subkey under the settings path; the key is opened writable and
            // flushed, which writes its pending values to disk.
            foreach (var setting in settings)
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Hedge\" + setting, true))
                {
                    key.Flush();
                }
            }
        }

        public void Dispose()
        {
            // Checked because tests that never call Folder leave the root uncreated.
            if (Directory.Exists(m_Root))
            {
                Directory.Delete(m_Root, true);
            }
        }

        private string Folder(string name, params string[] files)
        {
            var folder = Path.Combine(m_Root, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                // Each file holds its own name as text, so content checks can compare against the
                // name; for example, clip2.mov contains "clip2.mov".
                File.WriteAllText(Path.Combine(folder, file), file);
            }
            return folder;
        }

        private static Tuple<int, string> Start(params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "OffloadStart.exe " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Output is read asynchronously before waiting, so a child that fills the pipe is
                // not stuck while this waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                var exited = process.WaitForExit(60000);
                if (!exited)
                {
                    // A start that has not exited is killed before the assert fails, so no process
                    // outlives the test.
                    process.Kill();
                }
                Assert.True(exited);
                // Item1 is the exit code, Item2 all of standard output.
                return Tuple.Create(process.ExitCode, output.Result);
            }
        }

        [Fact]
        public void TheStartCopiesASourceToTwoDestinationsAndVerifiesThem()
        {
            var source = Folder("A001", "clip1.mov", "clip2.mov");
            var destinations = new[] { Folder("dst1"), Folder("dst2") };

            // The first destination is passed twice; Single below requires that it still gets
            // exactly one result line.
            var result = Start(source, destinations[0], destinations[1], destinations[0]);

            Assert.Equal(0, result.Item1);
            foreach (var destination in destinations)
            {
                var line = result.Item2.Split('\n').Single(candidate => candidate.StartsWith(Path.Combine(destination, "A001") + ": "));
                // Both clips are copied into a folder named after the source, and the log file
                // name ends with the source and destination folder names, for example " - A001 -
                // dst1.txt".
                Assert.StartsWith(Path.Combine(destination, "A001") + ": Done, 2 files copied, 0 failed, 0 filtered, log ", line);
                Assert.EndsWith(" - A001 - " + Path.GetFileName(destination) + ".txt", line.Trim());
                Assert.Equal("clip2.mov", File.ReadAllText(Path.Combine(destination, "A001", "clip2.mov")));
            }
        }

        [Fact]
        public void WithNoPresetSelectedTheStartCopiesByTheCheckpointMhlAndFilterSettings()
        {
            var source = Folder("A007", "clip.mov", "x.tmp");
            var destinations = new[] { Folder("dst1"), Folder("dst2") };
            var settings = SettingProvider.Instance;
            // Checkpoint mode, ASC MHL v2 with a sidecar, and a filter rule that drops .tmp files;
            // with no preset selected, these settings decide the copy.
            settings.GetSetting("Checkpoint").SetValue(true, "Enabled");
            settings.GetSetting("Checkpoint").SetValue(Resources.Types.CheckpointMode.CHECKPOINT, "Mode");
            settings.GetSetting("MHL").SetValue(Resources.Types.MHLType.ASC_MHL_V2);
            settings.GetSetting("Sidecar").SetValue(true, "MHL");
            settings.GetSetting("Filter").SetValue("[{\"filterRule\":\"extension\",\"comparison\":\"is not\",\"extensions\":[\".tmp\"]}]", "Rules");
            // Flushed before the start so it reads these values and not the previous ones.
            Flush("Checkpoint", "MHL", "Sidecar", "Filter");
            Tuple<int, string> result;
            try
            {
                result = Start(source, destinations[0], destinations[1]);
            }
            finally
            {
                // Reset and flushed in finally, even when the start fails, so later tests copy
                // with default settings.
                settings.GetSetting("Checkpoint").SetValue(false, "Enabled");
                settings.GetSetting("MHL").SetValue(Resources.Types.MHLType.NONE);
                settings.GetSetting("Sidecar").SetValue(false, "MHL");
                settings.GetSetting("Filter").SetValue(string.Empty, "Rules");
                Flush("Checkpoint", "MHL", "Sidecar", "Filter");
            }

            Assert.Equal(0, result.Item1);
            foreach (var destination in destinations)
            {
                var copy = Path.Combine(destination, "A007");
                // Of the two source files, clip.mov is copied and x.tmp is filtered, giving 1
                // copied and 1 filtered.
                Assert.Contains(copy + ": Done, 1 files copied, 0 failed, 1 filtered, log ", result.Item2);
                // Transfer logs are written into the copy too, so they are left out before
                // comparing the file list.
                Assert.Equal(new[] { "clip.mov" }, Directory.GetFiles(copy, "*.*").Select(Path.GetFileName).Where(name => !name.StartsWith("Transfer Log")));
                Assert.Single(Directory.GetFiles(Path.Combine(copy, "ascmhl"), "*.mhl"));
                // The pattern allows any run of spaces between the label and the mode in the log.
                Assert.Matches("Checkpoint: +CHECKPOINT", File.ReadAllText(Directory.GetFiles(copy, "Transfer Log*").Single()));
            }
        }

        [Fact]
        public void WithFileQueuingTheStartCopiesToEveryDestination()
        {
            var source = Folder("A010", "clip.mov");
            var destinations = new[] { Folder("dst1"), Folder("dst2") };
            // FileQueuing is set for this run only; finally puts back AutoQueuing.
            SettingProvider.Instance.GetSetting("Queuing").SetValue(Resources.Types.QueuingType.FileQueuing);
            Flush("Queuing");
            Tuple<int, string> result;
            try
            {
                result = Start(source, destinations[0], destinations[1]);
            }
            finally
            {
                SettingProvider.Instance.GetSetting("Queuing").SetValue(Resources.Types.QueuingType.AutoQueuing);
                Flush("Queuing");
            }

            Assert.Equal(0, result.Item1);
            foreach (var destination in destinations)
            {
                Assert.Contains(Path.Combine(destination, "A010") + ": Done, 1 files copied, 0 failed, 0 filtered, log ", result.Item2);
            }
        }

        [Fact]
        public void TheStartRefusesAFileAsDestinationAndAMissingPath()
        {
            var source = Folder("A002", "clip.mov");
            var file = Path.Combine(source, "clip.mov");
            var missing = Path.Combine(m_Root, "missing");

            // Three runs, each expected to exit with code 1: a file given as destination, a
            // missing source, and an empty source folder.
            var fileDestination = Start(source, file);
            var missingSource = Start(missing, Folder("dst"));
            // Folder("dst") returns the same folder as on the line above, since creating an
            // existing folder succeeds.
            var emptySource = Start(Folder("A003"), Folder("dst"));

            Assert.Equal(1, fileDestination.Item1);
            Assert.Contains("Refused: ", fileDestination.Item2);
            Assert.Contains(file, fileDestination.Item2);
            Assert.Equal(1, missingSource.Item1);
            Assert.Contains("Refused: ", missingSource.Item2);
            Assert.Contains(missing, missingSource.Item2);
            Assert.Equal(1, emptySource.Item1);
            // The empty source is reported by its folder name, not its full path.
            Assert.Contains("Cannot transfer: Source A003 is empty.", emptySource.Item2);
        }

        [Fact]
        public async System.Threading.Tasks.Task CancellingAllJobsEndsTheTransfersCancelled()
        {
            var engine = SFIEngineProvider.Instance;
            // DrivesLoaded is polled for up to 20 seconds before VisibleDisks is used.
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            var source = Folder("A004");
            // A 64 MiB clip keeps the transfer running so the cancel reaches it mid-copy.
            File.WriteAllBytes(Path.Combine(source, "clip.mov"), new byte[64 * 1024 * 1024]);
            var drive = engine.VisibleDisks.Single(disk => disk.RootPath == "/");
            // A node on the root drive holding the source path is dropped on Sources, and one
            // holding the destination on Destinations.
            engine.HandleDroppedNode(engine.Sources, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { source }), null);
            engine.HandleDroppedNode(engine.Destinations, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { Folder("dst") }), null);

            // Transfers already in the list before this test are skipped by this count.
            var earlier = engine.Transfers.Count;
            engine.Transfer();
            await engine.CancelAllJobs();

            var transfers = engine.Transfers.Skip(earlier).ToList();
            Assert.NotEmpty(transfers);
            // Every transfer started here must get an end time within 30 seconds and end as
            // Cancelled.
            Assert.True(SpinWait.SpinUntil(() => transfers.All(transfer => transfer.EndTime != null), 30000));
            Assert.All(transfers, transfer => Assert.Equal(Resources.Types.JobStatus.Cancelled, transfer.Status));
        }

        [Fact]
        public void TheMachinesDriveLoadsAndIsHiddenAndShownAgain()
        {
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            var drive = Assert.Single(engine.VisibleDisks.Where(disk => disk.RootPath == "/"));

            // Hiding moves the disk to HiddenDisks, removes its node from Unused and records its
            // volume name in the HideDisks setting; ShowDisk must undo all three.
            engine.HideDisk(drive);
            Assert.Contains(drive, engine.HiddenDisks);
            Assert.DoesNotContain(engine.Unused, node => node.Storage == drive);
            Assert.Contains(drive.VolumeName, SettingProvider.Instance.GetSetting("HideDisks").GetValue<string>());

            engine.ShowDisk(drive);
            Assert.Contains(drive, engine.VisibleDisks);
            Assert.Contains(engine.Unused, node => node.Storage == drive);
            Assert.DoesNotContain(drive.VolumeName, SettingProvider.Instance.GetSetting("HideDisks").GetValue<string>());
        }

        [Fact]
        public void ReloadingTheDrivesWithClearingGivesTheDriveItsNodeAgain()
        {
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            // This wait also requires the root drive to be visible, since it is looked up with
            // Single below.
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded && engine.VisibleDisks.Any(disk => disk.RootPath == "/"), 20000));
            var source = Folder("A011", "clip.mov");
            engine.HandleDroppedNode(engine.Sources, new IBusinessLogic.Entities.Nodes.Node(engine.VisibleDisks.Single(disk => disk.RootPath == "/"), IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { source }), null);

            // A second clearing load must drop the source node, so the source path leaves Sources
            // while the root drive has a node again in one of the three lists.
            engine.LoadDrives(true);

            Assert.True(SpinWait.SpinUntil(() => !engine.Sources.Any(node => node.Paths?.Contains(source) == true) && engine.Unused.Concat(engine.Sources).Concat(engine.Destinations).Any(node => node.Storage.RootPath == "/"), 20000));
        }

        [Fact]
        public void ResettingTheNodesMovesEverySourceAndDestinationToUnused()
        {
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            var drive = engine.VisibleDisks.Single(disk => disk.RootPath == "/");
            foreach (var source in new[] { Folder("A008", "clip.mov"), Folder("A009", "clip.mov") })
            {
                engine.HandleDroppedNode(engine.Sources, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { source }), null);
            }
            foreach (var destination in new[] { Folder("dst1"), Folder("dst2") })
            {
                engine.HandleDroppedNode(engine.Destinations, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { destination }), null);
            }
            // Compared with at least 2 because the engine may still hold nodes from earlier tests.
            Assert.True(engine.Sources.Count >= 2 && engine.Destinations.Count >= 2);

            // After the reset, both lists are empty and the root drive is back in Unused.
            engine.ResetNodes();

            Assert.Empty(engine.Sources);
            Assert.Empty(engine.Destinations);
            Assert.Contains(engine.Unused, node => node.Storage == drive);
        }

        [Fact]
        public void EmptyingProjectFoldersEmptiesTheDestinationFolders()
        {
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            var destination = Folder("project", "old.mov");
            // A file and a subfolder in the destination; both must go while the folder itself
            // stays.
            Directory.CreateDirectory(Path.Combine(destination, "day1"));
            var drive = engine.VisibleDisks.Single(disk => disk.RootPath == "/");
            engine.HandleDroppedNode(engine.Destinations, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { destination }), null);

            engine.EmptyProjectFolders();

            Assert.True(Directory.Exists(destination));
            Assert.Empty(Directory.EnumerateFileSystemEntries(destination));
        }

        [Fact]
        public void ATransferMakesItsDiskBusyAndThenIdleInTheEventLog()
        {
            // A memory appender on the root logger collects every event; Configured is set so
            // log4net treats the repository as set up and delivers events to it.
            var events = new log4net.Appender.MemoryAppender();
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.AddAppender(events);
            ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Configured = true;
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            // A clip of a few bytes can be copied and verified before the engine looks at the
            // disk's state after starting the transfer; this one keeps the disk busy a while.
            var source = Folder("A005");
            File.WriteAllBytes(Path.Combine(source, "clip.mov"), new byte[32 * 1024 * 1024]);
            var drive = engine.VisibleDisks.Single(disk => disk.RootPath == "/");
            engine.HandleDroppedNode(engine.Sources, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { source }), null);
            engine.HandleDroppedNode(engine.Destinations, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { Folder("dst") }), null);

            engine.Transfer();

            // Only disk-state messages are kept, in logged order; a DiskIdle must appear within 30
            // seconds, and the first message must be DiskBusy.
            Func<string[]> logged = () => events.GetEvents().Select(e => e.RenderedMessage).Where(message => message.StartsWith("DiskBusy:") || message.StartsWith("DiskIdle:")).ToArray();
            Assert.True(SpinWait.SpinUntil(() => logged().Any(message => message.StartsWith("DiskIdle:")), 30000));
            Assert.StartsWith("DiskBusy:", logged().First());
        }
    
        [Fact]
        public void AFileDamagedAfterItsCopyIsRepairedAfterVerification()
        {
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(true);
            Assert.True(SpinWait.SpinUntil(() => engine.DrivesLoaded, 20000));
            var source = Folder("A006", "clip1.mov");
            // clip1.mov is small and copied quickly, while the 256 MiB clip2.mov lengthens the
            // transfer so the copy can be damaged before it ends.
            File.WriteAllBytes(Path.Combine(source, "clip2.mov"), new byte[256 * 1024 * 1024]);
            var destination = Folder("dst");
            var drive = engine.VisibleDisks.Single(disk => disk.RootPath == "/");
            engine.HandleDroppedNode(engine.Sources, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { source }), null);
            engine.HandleDroppedNode(engine.Destinations, new IBusinessLogic.Entities.Nodes.Node(drive, IBusinessLogic.Entities.Nodes.NodeLocation.Unused, new[] { destination }), null);
            var copy = Path.Combine(destination, "A006", "clip1.mov");

            engine.Transfer();
            // Waits until the small copy exists with its correct content before damaging it.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(destination, "A006", "clip2.mov")) && File.Exists(copy) && File.ReadAllText(copy) == "clip1.mov", 30000));
            // The new text has the same length as the correct text and differs only in letter
            // case, so only the content changes.
            File.WriteAllText(copy, "CLIP1.MOV");

            // Passes once all transfers have ended, no transfer, repair or verification is running
            // or waiting, and the copy holds the source text again.
            Assert.True(SpinWait.SpinUntil(() => engine.Transfers.All(transfer => transfer.EndTime != null) && !engine.TransfersOrRepairsInProgressOrWaiting && !engine.VerificationInProgress && File.ReadAllText(copy) == "clip1.mov", 60000));
        }
}
}
