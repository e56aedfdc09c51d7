using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Job.JobEventArgs;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using Resources.Types;
using Utilities.ExtendedClasses;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// Reads back every file a transfer copied, on its destination, and checks it against the
    /// copy's hash. The first failure stops the reading; the job then ends Failed and reports it
    /// with VerificationFailedEventArgs.
    /// </summary>
    public class VerificationJob : IVerificationJob
    {
        private readonly object m_Lock = new object();
        private readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private VerificationManager m_VerificationManager;
        private VerificationResultFailure m_Failure;
        private Speed m_Speed;
        private DateTime m_StartTime;
        private DateTime? m_EndTime;
        private bool m_Ended;

        public event JobExecutionEventHandler ExecutionEvent;

        public Guid Identifier { get; }

        /// <summary>
        /// The transfer's destination folder, which is read.
        /// </summary>
        public SourceNode SourceNode { get; }

        public JobStatus Status { get; private set; }

        public string CurrentFile { get; private set; }

        public TimeSpan ElapsedTime => (m_EndTime ?? DateTime.Now) - m_StartTime;

        public TimeSpan ExpectedTimeRemaining => m_Speed?.ExpectedTimeRemaining ?? TimeSpan.Zero;

        public DateTime CreationTime { get; }

        /// <summary>
        /// The transfer whose copies are verified.
        /// </summary>
        public ITransfer Transfer { get; }

        public VerificationJob(ITransfer transfer)
        {
            Identifier = Guid.NewGuid();
            Transfer = transfer;
            SourceNode = new SourceNode(transfer.DestinationNode, transfer.FinalDestinationRoot);
            CreationTime = DateTime.Now;
            m_StartTime = CreationTime;
            Status = JobStatus.Waiting;
        }

        /// <summary>
        /// The hash the copy came to: its read hash, or its write hash when reads were not hashed.
        /// </summary>
        internal static string GetCopyHash(HashValues hashValues)
        {
            return hashValues.CopyReadHash ?? hashValues.CopyWriteHash;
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
        /// Only a job that has not begun reading is paused; Start takes it up again.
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
        /// A running job stops reading and ends itself as cancelled; any other ends here.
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

            var fileVerificationParameters = IOLogic.GetCurrentIOParameters();
            var copies = Transfer.ProcessResults.OfType<CopyFileResultSucces>().ToList();
            var processQueue = new Queue<IProcess>(copies.Select((copy, index) => new ProcessVerify(index, copy.Destination, copy.FileInformation.Extension, copy.FileInformation.Size, copy.FileInformation.LastWriteTimeUtc, GetCopyHash(copy.HashValues), fileVerificationParameters.HashType)));
            var totalBytesToProcess = copies.Sum(copy => copy.FileInformation.Size);
            m_Speed = new Speed(totalBytesToProcess);
            var readProgress = new Progress<ByteProgress>(byteProgress =>
            {
                CurrentFile = byteProgress.FileName;
                m_Speed.UpdateSpeed(byteProgress);
            });

            m_ResultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();
            m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;
            m_VerificationManager = new VerificationManager(false,
                new SourceReadInformation(processQueue, totalBytesToProcess, SourceNode.Storage, new List<HashTypeEnum>(), readProgress),
                m_CancellationTokenSource,
                fileVerificationParameters,
                IOLogic.GetBufferSizeRules(false),
                ref m_ResultQueue);
            m_VerificationManager.Execute();

            End(m_CancellationTokenSource.IsCancellationRequested ? JobStatus.Cancelled : m_Failure == null ? JobStatus.Done : JobStatus.Failed);
        }

        /// <summary>
        /// Runs on the manager's loop, so emptying its queue ends the reading after the first
        /// failure. A file the cancel cut short is no failure of the copy.
        /// </summary>
        private void ResultQueue_ItemEnqueued(object sender)
        {
            if (m_ResultQueue.TryDequeue(out var result))
            {
                var failure = IOLogic.ProcessIThreadProcessResults(result, false, 0, 0)[0] as VerificationResultFailure;
                if (failure != null && failure.Reason != VerificationFailureReason.Canceled && m_Failure == null)
                {
                    m_Failure = failure;
                    m_VerificationManager.ProcessQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Ends the job once and tells the engine, with the failure when it failed. A failure that
        /// the engine repairs (any but Structure) is told before it shows, so the repair job is
        /// listed before this job is seen as ended.
        /// </summary>
        private void End(JobStatus status)
        {
            var repairFirst = status == JobStatus.Failed && m_Failure.Reason != VerificationFailureReason.Structure;
            lock (m_Lock)
            {
                if (m_Ended)
                {
                    return;
                }
                m_Ended = true;
                m_EndTime = DateTime.Now;
                Status = repairFirst ? Status : status;
            }

            ExecutionEvent?.Invoke(this, status == JobStatus.Failed ? new VerificationFailedEventArgs(m_Failure) : new JobExecutionEventArgs());
            Status = status;
        }
    }
}
