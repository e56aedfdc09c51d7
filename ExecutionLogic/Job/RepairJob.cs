using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using Resources.Types;
using Utilities.ExtendedClasses;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// Copies a file that failed its verification again from its source over the damaged copy.
    /// The source must still give the copy's hash. After a repair a new verification of the
    /// transfer is put into the plan; its events reach the engine through this job's.
    /// </summary>
    public class RepairJob : IRepairJob
    {
        private readonly object m_Lock = new object();
        private readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();
        private readonly IPlan m_Plan;
        private readonly ITransfer m_Transfer;
        private readonly CopyFileResultSucces m_Copy;
        private string m_SourceFile;
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private IProcessResult m_Result;
        private Speed m_Speed;
        private DateTime m_StartTime;
        private DateTime? m_EndTime;
        private bool m_Ended;

        public event JobExecutionEventHandler ExecutionEvent;

        public Guid Identifier { get; }

        public SourceNode SourceNode { get; private set; }

        public JobStatus Status { get; private set; }

        public string CurrentFile { get; private set; }

        public TimeSpan ElapsedTime => (m_EndTime ?? DateTime.Now) - m_StartTime;

        public TimeSpan ExpectedTimeRemaining => m_Speed?.ExpectedTimeRemaining ?? TimeSpan.Zero;

        public DateTime CreationTime { get; }

        /// <summary>
        /// The transfer's source with the file the damaged copy was made from.
        /// </summary>
        public List<Tuple<SourceNode, string>> PossibleSources { get; }

        public DestinationNode DestinationNode { get; }

        public int RepairProgress { get; private set; }

        /// <summary>
        /// damagedFile is the destination path of one of the transfer's copies.
        /// </summary>
        public RepairJob(IPlan plan, ITransfer transfer, string damagedFile)
        {
            m_Plan = plan;
            m_Transfer = transfer;
            m_Copy = transfer.ProcessResults.OfType<CopyFileResultSucces>().First(copy => copy.Destination == damagedFile);

            Identifier = Guid.NewGuid();
            PossibleSources = new List<Tuple<SourceNode, string>> { Tuple.Create(transfer.SourceNode, m_Copy.Source) };
            SourceNode = transfer.SourceNode;
            m_SourceFile = m_Copy.Source;
            DestinationNode = transfer.DestinationNode;
            CreationTime = DateTime.Now;
            m_StartTime = CreationTime;
            Status = JobStatus.Waiting;
        }

        /// <summary>
        /// Takes the first possible source on connected storage. With none connected the first
        /// stays, so the job starts and fails on its missing source.
        /// </summary>
        public void DetermineSourceToRepairFrom(List<IStorage> connectedStorage)
        {
            var source = PossibleSources.FirstOrDefault(possibleSource => connectedStorage.Any(storage => storage.RootPath == possibleSource.Item1.Storage.RootPath)) ?? PossibleSources[0];
            SourceNode = source.Item1;
            m_SourceFile = source.Item2;
        }

        public bool Start()
        {
            lock (m_Lock)
            {
                if (Status == JobStatus.Waiting || Status == JobStatus.Pauzed)
                {
                    Status = JobStatus.WaitingForStart;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only a job that has not begun copying is paused; Start takes it up again.
        /// </summary>
        public void Pauze()
        {
            lock (m_Lock)
            {
                if (Status == JobStatus.Waiting || Status == JobStatus.WaitingForStart)
                {
                    Status = JobStatus.Pauzed;
                }
            }
        }

        /// <summary>
        /// A running job stops copying and ends itself as cancelled; any other ends here.
        /// </summary>
        public void Cancel(string reason = null)
        {
            bool executing;
            lock (m_Lock)
            {
                m_CancellationTokenSource.Cancel();
                executing = Status == JobStatus.Executing;
            }

            if (!executing)
            {
                End(JobStatus.Cancelled);
            }
        }

        /// <summary>
        /// The copy is written beside the damaged file and replaces it once written.
        /// </summary>
        public void Execute(object stateInfo)
        {
            lock (m_Lock)
            {
                if (Status != JobStatus.WaitingForStart || m_CancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }
                Status = JobStatus.Executing;
            }
            m_StartTime = DateTime.Now;

            var fileCopyParameters = IOLogic.GetCurrentIOParameters();
            var processRepair = new ProcessRepair(0, m_SourceFile, true, SourceNode.Storage.GetFileInformation) { Hash = VerificationJob.GetCopyHash(m_Copy.HashValues) };
            var totalBytesToProcess = m_Copy.FileInformation.Size;
            m_Speed = new Speed(totalBytesToProcess);
            var writeProgress = new Progress<ByteProgress>(byteProgress =>
            {
                CurrentFile = byteProgress.FileName;
                m_Speed.UpdateSpeed(byteProgress);
                RepairProgress = totalBytesToProcess > 0 ? (int)(byteProgress.BytesProcessed * 100 / totalBytesToProcess) : 100;
            });

            m_ResultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
            m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;
            var copyManager = new CopyManager(
                new SourceReadInformation(new Queue<IProcess>(new[] { processRepair }), totalBytesToProcess, SourceNode.Storage, new List<HashTypeEnum>(), null),
                new DestinationTransferInformation(new Dictionary<long, string> { { processRepair.Index, m_Copy.Destination } }, totalBytesToProcess, -1, DestinationNode.Storage, writeProgress, null, new List<HashTypeEnum>(), 0, true),
                m_CancellationTokenSource,
                fileCopyParameters,
                IOLogic.GetBufferSizeRules(true),
                ref m_ResultQueue);
            copyManager.Execute();

            if (m_CancellationTokenSource.IsCancellationRequested)
            {
                End(JobStatus.Cancelled);
            }
            else if (m_Result is RepairResultSucces)
            {
                var verificationJob = new VerificationJob(m_Transfer);
                verificationJob.ExecutionEvent += (sender, eventArgs) => ExecutionEvent?.Invoke(sender, eventArgs);
                m_Plan.Jobs.Add(verificationJob);
                End(JobStatus.Done);
            }
            else
            {
                End(JobStatus.Failed);
            }
        }

        private void ResultQueue_ItemEnqueued(object sender)
        {
            if (m_ResultQueue.TryDequeue(out var result))
            {
                m_Result = IOLogic.ProcessIThreadProcessResults(result, false, 0, 0)[0];
            }
        }

        /// <summary>
        /// Ends the job once and tells the engine.
        /// </summary>
        private void End(JobStatus status)
        {
            lock (m_Lock)
            {
                if (m_Ended)
                {
                    return;
                }
                m_Ended = true;
                m_EndTime = DateTime.Now;
                Status = status;
            }

            ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
        }
    }
}
