/*
 * Copies each queued process from one source to several destinations in parallel. A source reader,
 * hash workers and one writer per destination run on thread-pool threads and share block
 * synchronizations, while a manager thread feeds them items. For each item, the manager publishes
 * it through the shared ThreadProcessSynchronization and waits until all threads have posted their
 * slot results. It then checks the source hashes and queues the item with a copy of its results.
 * Results sit in a fixed slot layout: a source block, then one block per destination. Verification
 * progress is merged to the slowest side, and Cancel stops one destination, or the read once all
 * destinations are cancelled.
 */
namespace ExecutionLogic.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using ExecutionLogic.DataModels;
    using ExecutionLogic.Process;
    using IBusinessLogic.Entities.BufferSize;
    using IBusinessLogic.Entities.Process;
    using IBusinessLogic.Entities.Progress;
    using IBusinessLogic.Entities.Storage;
    using Resources.Types;
    using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
    using Utilities.Collection;
    using Utilities.ExtendedClasses;

    public class MultiTrackManager : ITransferManager
    {

        #region Members

        protected static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Plain Queue of pending processes; once Execute has started, only the manager thread
        /// dequeues from it.
        /// </summary>
        private Queue<IProcess> m_ProcessQueue;
        /// <summary>
        /// Cancels reading for every destination; Cancel triggers it only once all entries of
        /// m_WriteCancelTokenSources are cancelled.
        /// </summary>
        private CancellationTokenSource m_ReadCancelTokenSource;
        /// <summary>
        /// One per destination, in list order; cancelling one stops only that destination's writer
        /// and hashers.
        /// </summary>
        private CancellationTokenSource[] m_WriteCancelTokenSources;

        private ThreadProcessSynchronization m_MultiTrackProcessSynchronization;
        /// <summary>
        /// Shared by the source processor, the copy hasher, the source legacy hashers and every
        /// destination writer.
        /// </summary>
        private ThreadBlockSynchronization m_MultiTrackCopySynchronization;
        /// <summary>
        /// Feeds only the source verification hasher.
        /// </summary>
        private ThreadBlockSynchronization m_MultiTrackVerificationSynchronization;
        /// <summary>
        /// Snapshot of the current item's slot results, copied out before the shared array is
        /// cleared for the next item.
        /// </summary>
        private IThreadProcessResult[] m_MultiTrackResults;
        private FileIOParameters m_FileCopyParameters;
        /// <summary>
        /// Slot 0 belongs to the manager thread; slots 1 to n belong to the processors in creation
        /// order.
        /// </summary>
        private ManualResetEvent[] m_WaitHandles;
        private IThreadProcessor[] m_MultiTrackIThreadProcessors;
        /// <summary>
        /// One per destination, linking its writer to that destination's write or verification
        /// hashers.
        /// </summary>
        private ThreadBlockSynchronization[] m_DestinationHashSyncs;
        /// <summary>
        /// Set after each item from the process synchronization, or by a source hash mismatch; once
        /// it is true, ProcessIndexedItems stops after the current item.
        /// </summary>
        private bool m_FatalException;

        private readonly BufferSizeRules m_BufferSizeRules;

        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;

        // Verification progress cross threads.
        private IProgress<ByteProgress> m_SourceVerificationByteProgress;
        private long m_SourceCurrentBytesVerified;
        private IProgress<ByteProgress>[] m_VerificationByteProgress;
        /// <summary>
        /// Last value sent to each destination, so an unchanged minimum is not reported twice.
        /// </summary>
        private long[] m_LastReportedByteProgress;
        /// <summary>
        /// Indexed by destination Index; every entry starts at 0, so the merged minimum stays 0
        /// until each destination has reported.
        /// </summary>
        private long[] m_DestinationCurrentBytesVerified;

        private TransferType m_TransferType;

        #endregion
        #region Events

        public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

        #endregion
        #region Constructor

        public MultiTrackManager(SourceReadInformation sourceReadInformation, List<DestinationTransferInformation> destinationTransferInformationList, CancellationTokenSource cancelTokenSource, FileIOParameters fileCopyParameters, BufferSizeRules bufferSizeRules, ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue, TransferType transferType)
        {
            this.m_ProcessQueue = sourceReadInformation.ProcessQueue;
            this.m_ReadCancelTokenSource = cancelTokenSource;
            this.m_FileCopyParameters = fileCopyParameters;
            this.m_BufferSizeRules = bufferSizeRules;
            this.m_ResultQueue = resultQueue;
            this.m_TransferType = transferType;

            // Progress
            this.m_SourceVerificationByteProgress = new Progress<ByteProgress>(byteProgress => this.HandleVerificationPogress(true, 0, byteProgress));
            this.m_LastReportedByteProgress = new long[destinationTransferInformationList.Count];
            this.m_DestinationCurrentBytesVerified = new long[destinationTransferInformationList.Count];
            // The callers' own progress sinks are kept here and then replaced, so callers only
            // ever see the merged minimum from HandleVerificationPogress.
            this.m_VerificationByteProgress = destinationTransferInformationList.Select(dti => dti.VerificationProgress).ToArray();
            destinationTransferInformationList.ForEach(dti =>
            {
                dti.VerificationProgress = null;
                // dti.Index is used directly as an array slot, so the indexes must run from 0 to
                // Count-1.
                dti.VerificationProgress = new Progress<ByteProgress>(byteProgress => this.HandleVerificationPogress(false, dti.Index, byteProgress));
            });

            this.CreateIThreadProcessors(sourceReadInformation, destinationTransferInformationList, bufferSizeRules);
        }

        // Create the IThreadProcessors depending on ProcessQueue.
        private void CreateIThreadProcessors(SourceReadInformation sourceReadInformation, List<DestinationTransferInformation> destinationTransferInformationList, BufferSizeRules bufferSizeRules)
        {
            var iThreadProcessors = new List<IThreadProcessor>();
            // Each block is 4 slots plus its legacy checksums. Example: 1 source legacy checksum
            // and two destinations with 0 and 2 give 4+1 + (4+0) + (4+2) = 15 slots.
            int resultCount = 4 + sourceReadInformation.LegacyChecksums.Count + destinationTransferInformationList.Sum(dtil => 4 + dtil.LegacyChecksums.Count);
            // Counts the source processor, the copy hasher, the verification hasher and one per
            // source legacy checksum; the destinations add to it below.
            int totalProducersNeeded = 3 + sourceReadInformation.LegacyChecksums.Count;

            this.m_MultiTrackProcessSynchronization = new ThreadProcessSynchronization();
            this.m_MultiTrackCopySynchronization = new ThreadBlockSynchronization(1 + sourceReadInformation.LegacyChecksums.Count, destinationTransferInformationList.Count, this.m_FileCopyParameters.BufferSize);
            this.m_MultiTrackVerificationSynchronization = new ThreadBlockSynchronization(1, 0, this.m_FileCopyParameters.BufferSize);

            if (this.m_FileCopyParameters.UseWriteHashing)
            {
                this.m_DestinationHashSyncs = new ThreadBlockSynchronization[destinationTransferInformationList.Count];
            }
            else
            {
                this.m_DestinationHashSyncs = new ThreadBlockSynchronization[destinationTransferInformationList.Count];
            }

            this.m_WriteCancelTokenSources = new CancellationTokenSource[destinationTransferInformationList.Count];

            // FenleNex ReadProcessor
            iThreadProcessors.Add(new CheckpointSourceProcessor(0, "MultiTrack Source Processor", sourceReadInformation, this.m_SourceVerificationByteProgress, ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackCopySynchronization, ref this.m_MultiTrackVerificationSynchronization, this.m_ReadCancelTokenSource.Token, this.m_FileCopyParameters));

            // HashProcessor HashSource
            iThreadProcessors.Add(new HashProcessor(1, "MultiTrack Copy HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackCopySynchronization, this.m_ReadCancelTokenSource.Token, this.m_FileCopyParameters.HashType, this.m_FileCopyParameters.UseDynamicBufferSize, false));

            // HashProcessor HashVerification
            iThreadProcessors.Add(new HashProcessor(3, "MultiTrack Source Verification HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackVerificationSynchronization, this.m_ReadCancelTokenSource.Token, this.m_FileCopyParameters.HashType, this.m_FileCopyParameters.UseDynamicBufferSize, true));

            // Legacy checksum hash
            for (var i = 0; i < sourceReadInformation.LegacyChecksums.Count; i++)
            {
                // Source legacy hashers take slots 4, 5 and so on, after the verification hasher
                // at slot 3; no processor here is given slot 2.
                iThreadProcessors.Add(new HashProcessor(4 + i, "MultiTrack Source Legacy HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackCopySynchronization, this.m_ReadCancelTokenSource.Token, sourceReadInformation.LegacyChecksums[i], this.m_FileCopyParameters.UseDynamicBufferSize, false));
            }

            // The destination's position in the list, used as its write-cancel, hash-sync and
            // fatal-event index.
            int finalResultIndex = 0;
            // First slot after the source block; with one source legacy checksum this is 5.
            int bufferIndex = 3 + sourceReadInformation.LegacyChecksums.Count + 1;

            foreach (var destinationTransferInformation in destinationTransferInformationList)
            {
                this.m_WriteCancelTokenSources[finalResultIndex] = new CancellationTokenSource();

                // A FastLane destination gets a single writer that can hash what it writes; other
                // transfer types get a Checkpoint destination processor plus separate verification
                // hashers.
                if (this.m_TransferType == TransferType.FastLane)
                {
                    // Cloud destinations never write-hash, and the write cache follows the same
                    // flag.
                    bool useWriteHashing = this.m_FileCopyParameters.UseWriteHashing && destinationTransferInformation.Storage.StorageType != StorageType.Cloud;
                    var fileCopyParameters = new FileIOParameters(this.m_FileCopyParameters) { UseWriteHashing = useWriteHashing, UseWriteCache = useWriteHashing };

                    // With write hashing off, the destination hash sync expects no producers and
                    // no hashers are added.
                    int producersNeeded = useWriteHashing ? 1 + destinationTransferInformation.LegacyChecksums.Count : 0;
                    this.m_DestinationHashSyncs[finalResultIndex] = new ThreadBlockSynchronization(producersNeeded, 0, this.m_FileCopyParameters.BufferSize);

                    iThreadProcessors.Add(new FastLaneWriteProcessor(bufferIndex, finalResultIndex, "FastLane WriteProcessor", destinationTransferInformation, ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackCopySynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, fileCopyParameters, this.m_BufferSizeRules));
                    (iThreadProcessors.Last() as FastLaneWriteProcessor).FatalExceptionOccured += DestinationProcessor_FatalExceptionOccured;
                    totalProducersNeeded++;

                    totalProducersNeeded += producersNeeded;

                    if (useWriteHashing)
                    {
                        // HashProcessor HashWrite
                        iThreadProcessors.Add(new HashProcessor(bufferIndex + 1, "FastLane Write HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, this.m_FileCopyParameters.HashType, this.m_FileCopyParameters.UseDynamicBufferSize, false));

                        for (var j = 0; j < destinationTransferInformation.LegacyChecksums.Count; j++)
                        {
                            // Write legacy hashers start at bufferIndex+4, the same offsets the
                            // verification path uses.
                            iThreadProcessors.Add(new HashProcessor(bufferIndex + 4 + j, "FastLane Write Legacy HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, destinationTransferInformation.LegacyChecksums[j], this.m_FileCopyParameters.UseDynamicBufferSize, false));
                        }
                    }
                }
                else
                {
                    this.m_DestinationHashSyncs[finalResultIndex] = new ThreadBlockSynchronization(1 + destinationTransferInformation.LegacyChecksums.Count, 0, this.m_FileCopyParameters.BufferSize);

                    iThreadProcessors.Add(new CheckpointDestinationProcessor(bufferIndex, finalResultIndex, "Checkpoint Destination Processor", destinationTransferInformation, ref this.m_MultiTrackProcessSynchronization, ref this.m_MultiTrackCopySynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, this.m_FileCopyParameters));
                    (iThreadProcessors.Last() as CheckpointDestinationProcessor).FatalExceptionOccured += DestinationProcessor_FatalExceptionOccured;

                    totalProducersNeeded += 2;

                    // A NullTarget destination gets only its processor, with no verification or
                    // legacy hashers.
                    if (destinationTransferInformation.Storage.StorageType != StorageType.NullTarget)
                    {
                        totalProducersNeeded++;

                        totalProducersNeeded += destinationTransferInformation.LegacyChecksums.Count;

                        // Verification
                        iThreadProcessors.Add(new HashProcessor(bufferIndex + 3, "MultiTrack Destination Verification HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, this.m_FileCopyParameters.HashType, this.m_FileCopyParameters.UseDynamicBufferSize, false));

                        // Legacy checksum hash
                        for (var i = 0; i < destinationTransferInformation.LegacyChecksums.Count; i++)
                        {
                            iThreadProcessors.Add(new HashProcessor(bufferIndex + 4 + i, "MultiTrack Destination Legacy HashProcessor", ref this.m_MultiTrackProcessSynchronization, ref this.m_DestinationHashSyncs[finalResultIndex], this.m_WriteCancelTokenSources[finalResultIndex].Token, destinationTransferInformation.LegacyChecksums[i], this.m_FileCopyParameters.UseDynamicBufferSize, false));
                        }
                    }
                }

                // Continuing the example: the first destination, with no legacy checksums, spans
                // slots 5 to 8, so the second starts at 9 and spans 9 to 14.
                finalResultIndex++;
                // The block width matches the per-destination term in resultCount, so the indexes
                // stay inside the result array.
                bufferIndex += 4 + destinationTransferInformation.LegacyChecksums.Count;
            }

            // Runs after the destination loop, because both counts are only final once it ends.
            this.m_MultiTrackProcessSynchronization.Initialize(resultCount, totalProducersNeeded);
            this.m_WaitHandles = new ManualResetEvent[iThreadProcessors.Count + 1];
            this.m_MultiTrackIThreadProcessors = iThreadProcessors.ToArray();
        }

        /// <summary>
        /// Cancels only the failing destination, maps the exception to a failure reason, message
        /// and error number through IOLogic, and raises FatalExceptionOnProcessor with the same
        /// index. Other destinations keep going unless Cancel later cancels them all.
        /// </summary>
        private void DestinationProcessor_FatalExceptionOccured(object sender, int index, IFileInformation fileInformation, FileProcessFailure failure)
        {
            this.m_WriteCancelTokenSources[index].Cancel();

            string message = string.Empty;
            int errorNumber = -1;
            var ioFailure = new CopyFileResultFailure(fileInformation, failure.Target, failure.BytesProcessed, IOLogic.GetFailureReasonByException(failure.Exception, false, out message, out errorNumber), false, message, errorNumber);
            this.FatalExceptionOnProcessor?.Invoke(this, index, ioFailure);
        }

        #endregion 
        #region Public Functions

        // Main paralell transfer function.
        public void Execute()
        {
            // An empty queue starts no threads and returns at once.
            if (this.m_ProcessQueue.Count > 0)
            {
                int index = 1;

                foreach (var iThreadProcessor in this.m_MultiTrackIThreadProcessors)
                {
                    var threadExitHandle = new ManualResetEvent(false);
                    threadExitHandle.Reset();
                    this.m_WaitHandles[index++] = threadExitHandle;

                    // The exit handle is set in finally, so a processor that throws still releases
                    // WaitAll.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            iThreadProcessor.Execute();
                        }
                        finally
                        {
                            m_Logger.Debug($"{iThreadProcessor.Name} {iThreadProcessor.ResultIndex} exited");
                            threadExitHandle.Set();
                        }
                    });
                }

                var threadMangerExitHandle = new ManualResetEvent(false);
                threadMangerExitHandle.Reset();
                this.m_WaitHandles[0] = threadMangerExitHandle;

                // The manager thread handles items one at a time; the processors started above
                // pick up each item it publishes through the process synchronization.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        this.ProcessIndexedItems();
                    }
                    finally
                    {
                        m_Logger.Debug($"MultiTrack Manager exited");
                        threadMangerExitHandle.Set();
                    }

                });

                var waitHandles = this.m_WaitHandles;
                // Blocks until the manager and every processor have exited; WaitHandle.WaitAll
                // accepts at most 64 handles, which caps the processors plus one.
                WaitHandle.WaitAll(waitHandles);
                Array.ForEach(waitHandles, waitHandle => waitHandle.Dispose());
            }
        }

        /// <summary>
        /// Cancels one destination; the shared read is cancelled only when every destination is
        /// cancelled. Example: with three destinations, cancelling 0 and 2 keeps reading for 1;
        /// cancelling 1 as well cancels the read.
        /// </summary>
        public void Cancel(int index)
        {
            if (!this.m_WriteCancelTokenSources[index].IsCancellationRequested)
            {
                this.m_WriteCancelTokenSources[index].Cancel();
            }

            if (this.m_WriteCancelTokenSources.ToList().All(writeCancelTokenSource => writeCancelTokenSource.IsCancellationRequested))
            {
                this.m_ReadCancelTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Merges source and destination verification into one figure, the slowest of them.
        /// Example: source at 100 bytes and destinations at 80 and 120 give 80, sent to both; when
        /// the first destination reaches 150, the minimum becomes 100 and both get 100.
        /// </summary>
        private void HandleVerificationPogress(bool source, int index, ByteProgress byteProgress)
        {
            if (source)
            {
                this.m_SourceCurrentBytesVerified = byteProgress.BytesProcessed;
            }
            else
            {
                this.m_DestinationCurrentBytesVerified[index] = byteProgress.BytesProcessed;
            }

            var minProgress = Math.Min(this.m_SourceCurrentBytesVerified, this.m_DestinationCurrentBytesVerified.Min());

            for (int i = 0; i < this.m_LastReportedByteProgress.Length; i++)
            {
                // Every destination gets the same minimum, so they all move together; this check
                // skips repeats.
                if (this.m_LastReportedByteProgress[i] != minProgress)
                {
                    // The file name, elapsed time and index come from whichever report triggered
                    // this call.
                    this.m_VerificationByteProgress[i].Report(new ByteProgress(byteProgress.FileName, minProgress, byteProgress.ElapsedMilliseconds, byteProgress.Index));
                    this.m_LastReportedByteProgress[i] = minProgress;
                }
            }
        }

        #endregion
        #region Private Functions

        /// <summary>
        /// Manager loop: it publishes an item, waits for all results, checks the source hashes and
        /// queues the results, then terminates failed syncs so blocked threads wake. It stops when
        /// the queue is empty, a fatal error has occurred, or CriticalConsumersActive reports
        /// false.
        /// </summary>
        private void ProcessIndexedItems()
        {
            while (this.m_ProcessQueue.Count > 0 && !this.m_FatalException && this.m_MultiTrackCopySynchronization.CriticalConsumersActive)
            {
                // The loop condition has just checked Count on this same thread, so Dequeue does
                // not find the queue empty.
                var process = this.m_ProcessQueue.Dequeue();
                this.ResetMultiTrackThreads(process);

                this.m_MultiTrackResults = this.GetResultsFromMultiTrackThreads();
                this.SetFatalExceptionOnSourceVerification();

                // Results are queued even for a failed item, so the consumer sees the failure;
                // Process is the item published by ResetMultiTrackThreads.
                this.m_ResultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(this.m_MultiTrackProcessSynchronization.Process, this.m_MultiTrackResults));

                // Terminating marks the sync as failed and pulses it, waking any thread waiting on
                // it.
                if (this.m_MultiTrackCopySynchronization.ProducerFailed)
                {
                    this.TerminateBlockSynchronization(this.m_MultiTrackCopySynchronization);
                }

                if (this.m_MultiTrackVerificationSynchronization.ProducerFailed)
                {
                    this.TerminateBlockSynchronization(this.m_MultiTrackVerificationSynchronization);
                }

                if (this.m_MultiTrackProcessSynchronization.FatalExceptionOnProducer)
                {
                    this.TerminateProcessSynchronization(this.m_MultiTrackProcessSynchronization);
                }
                
                // A fatal error ends all three shared syncs; the loop condition then stops further
                // items.
                if (this.m_FatalException)
                {
                    this.TerminateProcessSynchronization(this.m_MultiTrackProcessSynchronization);
                    this.TerminateBlockSynchronization(this.m_MultiTrackCopySynchronization);
                    this.TerminateBlockSynchronization(this.m_MultiTrackVerificationSynchronization);
                }
            }

            // A null process sets FinishedProcessing and bumps ProcessIndex one last time; this
            // runs after every way out of the loop.
            this.ResetMultiTrackThreads(null);
        }

        /// <summary>
        /// Waits on the process synchronization's monitor until ProcessedByAllThreads, then copies
        /// the shared results. The copy matters because ResetMultiTrackThreads clears the shared
        /// array for the next item while the consumer may still be reading this one.
        /// </summary>
        private IThreadProcessResult[] GetResultsFromMultiTrackThreads()
        {
            var results = new IThreadProcessResult[this.m_MultiTrackProcessSynchronization.ThreadProcessResults.Length];
            Monitor.Enter(this.m_MultiTrackProcessSynchronization);

            try
            {
                while (!this.m_MultiTrackProcessSynchronization.ProcessedByAllThreads)
                {
                    // Monitor.Wait releases the lock so processors can store their results and
                    // pulse.
                    Monitor.Wait(this.m_MultiTrackProcessSynchronization);
                }

                // Overwrites the flag for each item; SetFatalExceptionOnSourceVerification can set
                // it to true afterwards.
                this.m_FatalException = this.m_MultiTrackProcessSynchronization.FatalExceptionOnProducer;

                Array.Copy(this.m_MultiTrackProcessSynchronization.ThreadProcessResults, results, this.m_MultiTrackProcessSynchronization.ThreadProcessResults.Length);
            }
            catch
            {
                // Also necessary because the source thread may fail while we are waiting for all threads
                // to process the result.
            }
            finally
            {
                Monitor.Exit(this.m_MultiTrackProcessSynchronization);
            }

            // If waiting threw, every entry of the returned array is still null.
            return results;
        }

        /// <summary>
        /// Publishes the next process, or null to finish, to all threads under the process
        /// synchronization's monitor. Results, counts and every block sync are reset before
        /// ProcessIndex is incremented and PulseAll is called, so a woken thread does not see the
        /// previous item's state.
        /// </summary>
        private void ResetMultiTrackThreads(IProcess process)
        {
            Monitor.Enter(this.m_MultiTrackProcessSynchronization);

            try
            {
                this.m_MultiTrackProcessSynchronization.Process = process;
                // Block size for this item, taken from the rules; this also runs with null on the
                // final reset.
                int bufferSize = IOLogic.GetOptimalBufferSize(process, this.m_BufferSizeRules);

                Array.Clear(this.m_MultiTrackProcessSynchronization.ThreadProcessResults, 0, this.m_MultiTrackProcessSynchronization.ThreadProcessResults.Length);
                this.m_MultiTrackProcessSynchronization.ResetProcessedCount();
                this.m_MultiTrackProcessSynchronization.FinishedProcessing = process == null;

                lock (this.m_MultiTrackCopySynchronization)
                {
                    // Each block sync is reset under its own lock, with both the configured and
                    // the per-item buffer size.
                    this.m_MultiTrackCopySynchronization.ResetState(this.m_FileCopyParameters.BufferSize, bufferSize);
                }

                lock (this.m_MultiTrackVerificationSynchronization)
                {
                    this.m_MultiTrackVerificationSynchronization.ResetState(this.m_FileCopyParameters.BufferSize, bufferSize);
                }

                foreach (var blockSync in this.m_DestinationHashSyncs)
                {
                    lock (blockSync)
                    {
                        blockSync.ResetState(this.m_FileCopyParameters.BufferSize, bufferSize);
                    }
                }

                // New process available
                ++this.m_MultiTrackProcessSynchronization.ProcessIndex;

                // Wakes every thread waiting on this monitor once all state is in place.
                Monitor.PulseAll(this.m_MultiTrackProcessSynchronization);
            }
            catch
            {
                // Necessary for fast termination.
            }
            finally
            {
                Monitor.Exit(this.m_MultiTrackProcessSynchronization);
            }
        }

        /// <summary>
        /// Clears pending results, marks processing as finished and wakes all waiters on the
        /// process synchronization.
        /// </summary>
        private void TerminateProcessSynchronization(ThreadProcessSynchronization processSynchronization)
        {
            Monitor.Enter(processSynchronization);
            Array.Clear(processSynchronization.ThreadProcessResults, 0, processSynchronization.ThreadProcessResults.Length);
            processSynchronization.FinishedProcessing = true;
            Monitor.PulseAll(processSynchronization);
            Monitor.Exit(processSynchronization);
        }

        /// <summary>
        /// Marks a block sync as failed with an empty overlap buffer and wakes its waiters;
        /// FatalExceptionOnProducer copies m_FatalException, so a plain producer failure stays
        /// non-fatal here.
        /// </summary>
        private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
        {
            Monitor.Enter(blockSynchronization);
            blockSynchronization.ProducerFailed = true;
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = this.m_FatalException;
            Monitor.PulseAll(blockSynchronization);
            Monitor.Exit(blockSynchronization);
        }

        /// <summary>
        /// Applies only to FastLane and Release. Slot 1 holds the copy hasher's hash and slot 3 the
        /// source verification hash. A failed copy hash, or a successful verification whose hash
        /// differs from it, is fatal and ends all shared syncs at once. Example: copy hash A1 and
        /// verification B2 is fatal, while a failed verification hash on its own is not.
        /// </summary>
        private void SetFatalExceptionOnSourceVerification()
        {
            // If the source hash is different than the destination hash the copy has not been successfull.
            if (this.m_TransferType.In(TransferType.FastLane, TransferType.Release))
            {
                if (this.m_MultiTrackResults[1] is HashProcessFailure || (this.m_MultiTrackResults[3] is HashProcessSucces && (this.m_MultiTrackResults[1] as HashProcessSucces).Hash != (this.m_MultiTrackResults[3] as HashProcessSucces).Hash))
                {
                    this.m_FatalException = true;
                    this.TerminateProcessSynchronization(this.m_MultiTrackProcessSynchronization);
                    this.TerminateBlockSynchronization(this.m_MultiTrackCopySynchronization);
                    this.TerminateBlockSynchronization(this.m_MultiTrackVerificationSynchronization);
                }
            }
        }
        #endregion
    }
}
