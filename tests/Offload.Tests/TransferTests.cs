using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ExecutionLogic.Plan;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using Resources.Types;
using Xunit;

namespace Offload.Tests
{
    /// <summary>
    /// Copies through Plan, the way the engine starts a plan's transfers, between folders made on
    /// this machine's one drive.
    /// </summary>
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// There is a new root for each test, because xUnit makes a new instance for each.
        /// </summary>
        private readonly string m_Root = Path.Combine(Path.GetTempPath(), "offload-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(m_Root, true);
        }

        private string MakeTree(string name, params string[] files)
        {
            var folder = Path.Combine(m_Root, name);
            foreach (var file in files)
            {
                // Creates the subfolders that a path like "sub/clip2.mov" needs. That file's
                // content is then "sub/clip2.mov content".
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), file + " content");
            }
            // The folder is also made when no files are given, so an empty destination exists.
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts every transfer of a plan for one source to the destinations and waits until all
        /// have ended.
        /// </summary>
        private static List<ITransfer> Copy(string source, WorkFlowCopy workFlow, params string[] destinations)
        {
            return Copy(MakePlan(source, workFlow, destinations));
        }

        private static Plan MakePlan(string source, WorkFlowCopy workFlow, params string[] destinations)
        {
            // One drive, built from the source path, serves the source and all destinations.
            var drive = new Drive(source);
            var sourceNode = new SourceNode(new Node(drive, NodeLocation.SOURCES, new[] { source }) { WorkFlow = workFlow });
            var destinationNodes = destinations.Select((destination, index) => new DestinationNode(new Node(drive, NodeLocation.DESTINATIONS, new[] { destination }), index)).ToArray();
            return new Plan(new List<Tuple<SourceNode, DestinationNode[]>> { Tuple.Create(sourceNode, destinationNodes) });
        }

        private static List<ITransfer> Copy(Plan plan)
        {
            var transfers = plan.Jobs.Cast<ITransfer>().ToList();
            // There is one count per transfer. The wait ends once each transfer has sent an event
            // after its EndTime was set.
            var ended = new CountdownEvent(transfers.Count);
            // The IsSet check guards Signal, which throws once the count is already zero.
            transfers.ForEach(transfer => transfer.ExecutionEvent += (sender, e) => { if (transfer.EndTime != null && !ended.IsSet) ended.Signal(); });
            transfers.ForEach(transfer =>
            {
                // A transfer that does not start is not executed.
                if (transfer.Start())
                {
                    transfer.Execute(null);
                }
            });
            Assert.True(ended.Wait(TimeSpan.FromSeconds(60)));
            return transfers;
        }

        /// <summary>
        /// Starts a job the way the engine does and gives the event it ended with.
        /// </summary>
        private static JobExecutionEventArgs Run(IJob job)
        {
            JobExecutionEventArgs ended = null;
            // Only the first event is kept.
            job.ExecutionEvent += (sender, e) => ended = ended ?? e;
            if (job.Start())
            {
                job.Execute(null);
            }
            Assert.True(Eventually(() => ended != null));
            return ended;
        }

        private static bool Eventually(Func<bool> condition)
        {
            return SpinWait.SpinUntil(() =>
            {
                try
                {
                    // An exception, for example from reading a file that is not written yet,
                    // counts as "not yet true". The wait gives up after 10 s.
                    return condition();
                }
                catch (Exception)
                {
                    return false;
                }
            }, 10000);
        }

        /// <summary>
        /// The MHL worker writes on after its transfer has ended, the chain file last. A history
        /// whose chain was left alone for a second is written; reading it sooner could make the
        /// worker's next write fail, as Mono lets no one write a file that is open.
        /// </summary>
        private static bool HistoryWritten(string folder)
        {
            var chain = Path.Combine(folder, FenleNex.Win.SharedDependencies.MHL.Tools.AscMhlFile.FolderName, FenleNex.Win.SharedDependencies.MHL.Tools.AscMhlFile.ChainFileName);
            return File.Exists(chain) && DateTime.UtcNow - File.GetLastWriteTimeUtc(chain) > TimeSpan.FromSeconds(1);
        }

        [Fact]
        public void AFolderTreeIsCopiedToTwoDestinationsByThePresetsPatterns()
        {
            var source = MakeTree("A001", "clip1.mov", @"sub/clip2.mov");
            var destinations = new[] { MakeTree("dst1"), MakeTree("dst2") };
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            // This gives A001_day1 as the folder and A001_clip1.mov as the file name; the sub
            // folder is kept.
            workFlow.FolderFormat = "{Source Name}_day1";
            workFlow.RenamePattern = "{Source Name}_{Filename}";
            workFlow.CreateMHLSidecars = true;
            workFlow.MHLType = MHLType.ASC_MHL_V2;
            // Only dst2 matches the pattern, so only it gets sidecar JSON files, one per copied
            // file: 2 in all.
            workFlow.IconikSidecarDestinations = new[] { "*dst2" };

            var transfers = Copy(source, workFlow, destinations);

            Assert.All(transfers, transfer => Assert.Equal(JobStatus.COMPLETED, transfer.Status));
            foreach (var destination in destinations)
            {
                Assert.Equal("clip1.mov content", File.ReadAllText(Path.Combine(destination, "A001_day1", "A001_clip1.mov")));
                Assert.Equal("sub/clip2.mov content", File.ReadAllText(Path.Combine(destination, "A001_day1", "sub", "A001_clip2.mov")));
                var history = Path.Combine(destination, "A001_day1");
                // The MHL lists the renamed file by its path relative to the history folder.
                Assert.True(Eventually(() => HistoryWritten(history) && File.ReadAllText(Directory.GetFiles(Path.Combine(history, "ascmhl"), "*.mhl").Single()).Contains("sub/A001_clip2.mov")));
            }
            Assert.All(transfers, transfer => Assert.True(transfer.TransferLogAvailable));
            // For each copied file, the hash read back equals the hash written.
            Assert.All(transfers.SelectMany(transfer => transfer.ProcessResults).OfType<CopyFileResultSucces>(), result => Assert.Equal(result.HashValues.CopyReadHash, result.HashValues.CopyWriteHash));
            Assert.Empty(Directory.GetFiles(destinations[0], "*.json", SearchOption.AllDirectories));
            Assert.True(Eventually(() => Directory.GetFiles(destinations[1], "*.json", SearchOption.AllDirectories).Length == 2));
        }

        [Fact]
        public void ASecondRunSkipsWhatIsAlreadyThereAndTheFilterAndIgnoreListLeaveFilesOut()
        {
            var source = MakeTree("A002", "clip.mov", "clip.tmp", "._clip.mov");
            var destination = MakeTree("dst");
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            // Only .mov files pass, yet "._clip.mov" is still left out even though it ends in
            // .mov.
            workFlow.FilterRules = "mov".ToFilterRules(FileFilterType.Include);

            Assert.Equal(JobStatus.COMPLETED, Copy(source, workFlow, destination).Single().Status);
            Assert.True(File.Exists(Path.Combine(destination, "A002", "clip.mov")));
            Assert.False(File.Exists(Path.Combine(destination, "A002", "clip.tmp")));
            Assert.False(File.Exists(Path.Combine(destination, "A002", "._clip.mov")));

            // The second run finds everything already there and is canceled with that reason.
            var second = Copy(source, workFlow, destination).Single();
            Assert.Equal(JobStatus.CANCELED, second.Status);
            Assert.Equal(Localization.Hedge.TransferCanceledReasonAlreadyTransferred, second.GetErrorDescription());
            // The job whose transfers all ended while indexing finishes, so it can start again.
            Assert.True(Eventually(() => second.TransferGroup.Start()));
        }

        [Fact]
        public void ASourceFileThatNoLongerMatchesItsMhlIsCaughtAsAFailure()
        {
            var card = MakeTree("A004", "clip.mov");
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.CreateMHLSidecars = true;
            workFlow.MHLType = MHLType.ASC_MHL_V2;
            Copy(card, workFlow, MakeTree("backup"));
            var source = Path.Combine(m_Root, "backup", "A004");
            var clip = Path.Combine(source, "clip.mov");
            // The MHL worker must finish before the clip is changed.
            Assert.True(Eventually(() => HistoryWritten(source)));
            var written = File.GetLastWriteTimeUtc(clip);
            // The new content has the same length, 16 bytes, and the old write time is restored,
            // so only the hash can reveal the change.
            File.WriteAllText(clip, "clip.mov CONTENT");
            File.SetLastWriteTimeUtc(clip, written);
            workFlow.CheckpointEnabled = true;
            workFlow.CheckpointMode = CheckpointMode.CHECKPOINT;

            var transfer = Copy(source, workFlow, MakeTree("dst")).Single();

            var failure = Assert.Single(transfer.ProcessResults.OfType<CopyFileResultFailure>());
            Assert.Equal(clip, failure.Source);
            Assert.Equal(CopyFileFailureReason.TRANSFERVERIFICATIONFAILED, failure.Reason);
            // The mismatch is found on the source, against its MHL, and ends the job with warnings
            // rather than failing it.
            Assert.True(failure.FailedOnSource);
            Assert.StartsWith("Checkpoint hash: ", failure.Message);
            Assert.Equal(JobStatus.COMPLETEDWITHWARNINGS, transfer.Status);
        }

        [Fact]
        public async System.Threading.Tasks.Task ADestinationsLegacyChecksumIsTakenFromTheWrittenBlocks()
        {
            var source = MakeTree("A007", "clip1.mov");
            File.WriteAllBytes(Path.Combine(source, "clip2.mov"), new byte[20 * 1024 * 1024]);
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.MHLType = MHLType.ASC_MHL_V2;
            workFlow.LegacyChecksums = new List<HashTypeEnum> { HashTypeEnum.XXHASH };

            // The copy runs on its own thread, as a writer waiting for hashers that never come
            // would hold this one.
            var copy = System.Threading.Tasks.Task.Run(() => Copy(source, workFlow, MakeTree("dst")).Single());
            // A copy that hangs fails here after 60 s instead of holding up the test.
            Assert.Same(copy, await System.Threading.Tasks.Task.WhenAny(copy, System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(60))));

            var transfer = await copy;
            Assert.Equal(JobStatus.COMPLETED, transfer.Status);
            var copies = transfer.ProcessResults.OfType<CopyFileResultSucces>().ToList();
            Assert.Equal(2, copies.Count);
            // The legacy XXHASH equals the write hash, so it comes from the written blocks.
            Assert.All(copies, result => Assert.Equal(new[] { result.HashValues.CopyWriteHash }, result.LegacyChecksums));
        }

        [Fact]
        public void ACheckpointTransferWithoutWriteHashingCopies()
        {
            var source = MakeTree("A008", "clip.mov");
            var workFlow = WorkFlowHelper.GetDefaultWorkFlowCopy();
            workFlow.CheckpointEnabled = true;
            workFlow.CheckpointMode = CheckpointMode.CHECKPOINT;
            var hashing = BrateNix.SettingProvider.Instance.GetSetting("Hashing");
            var writeHashing = hashing.GetValue<bool>("WriteHashing");
            // The old value is put back in the finally block, because the setting lasts past this
            // test.
            hashing.SetValue(false, "WriteHashing");
            ITransfer transfer;
            try
            {
                transfer = Copy(source, workFlow, MakeTree("dst")).Single();
            }
            finally
            {
                hashing.SetValue(writeHashing, "WriteHashing");
            }

            Assert.Equal(JobStatus.COMPLETED, transfer.Status);
            Assert.Equal("clip.mov content", File.ReadAllText(Path.Combine(m_Root, "dst", "A008", "clip.mov")));
        }

        [Fact]
        public void AFinishedCopyRunsTheFileCopyCompletedEventScript()
        {
            var source = MakeTree("A005", "clip1.mov", "clip2.mov");
            var output = Path.Combine(m_Root, "events.txt");
            var script = Path.Combine(m_Root, "event.sh");
            // The script appends the event name, the file count and the destination path to
            // events.txt.
            File.WriteAllText(script, "#!/bin/sh\necho \"$EVENT_NAME $EVENT_FILESCOPIED $EVENT_DESTINATIONPATH\" >> " + output + "\n");
            // The script must be executable to run.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            BrateNix.SettingProvider.Instance.GetSetting("EventScript").SetValue(script, "FileCopyCompleted");
            try
            {
                Copy(source, WorkFlowHelper.GetDefaultWorkFlowCopy(), MakeTree("dst"));

                // Two files are copied into dst/A005. Reading events.txt throws until the script
                // has made it, which counts as "not yet".
                Assert.True(Eventually(() => File.ReadAllText(output).Trim() == "FileCopyCompleted 2 " + Path.Combine(m_Root, "dst", "A005")));
            }
            finally
            {
                BrateNix.SettingProvider.Instance.GetSetting("EventScript").SetValue(string.Empty, "FileCopyCompleted");
            }
        }

        [Fact]
        public void AVerificationJobAfterACopyEndsDone()
        {
            var plan = MakePlan(MakeTree("A006", "clip1.mov", @"sub/clip2.mov"), WorkFlowHelper.GetDefaultWorkFlowCopy(), MakeTree("dst"));
            // The verification job is made from the finished copy and added to the plan's jobs.
            var verificationJob = plan.CreateVerificationJob(Copy(plan).Single());
            Assert.Contains(verificationJob, plan.Jobs);

            Assert.IsType<JobExecutionEventArgs>(Run(verificationJob));
            Assert.Equal(JobStatus.Done, verificationJob.Status);
        }
    }
}
