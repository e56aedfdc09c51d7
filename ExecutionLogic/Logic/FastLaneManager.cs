/*
 * Copies a queue of processes from one source to several destinations at once. One reader fills a
 * shared block stream consumed by every writer and, optionally, by read hashers, and each writer
 * shares a block synchronization of its own with its optional write hashers. All workers and a
 * coordinating loop run on thread-pool threads and share one ThreadProcessSynchronization, whose
 * result array has a slot group for the source and one per destination. The loop publishes each
 * process, waits until every worker has reported, and enqueues the process with a copy of the
 * results. Each destination has its own cancellation source, and the read source is cancelled only
 * after every destination has been cancelled.
 */
namespace ExecutionLogic.Logic
{
    using ExecutionLogic.DataModels;
    using ExecutionLogic.Process;
    using IBusinessLogic.Entities.BufferSize;
    using IBusinessLogic.Entities.Process;
    using IBusinessLogic.Entities.Storage;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Utilities.Collection;
    using Utilities.ExtendedClasses;

    public class FastLaneManager : ITransferManager
    {
        // Fields
        private readonly Queue<IProcess> m_ProcessQueue;
        /// <summary>
        /// Supplied by the caller; its token goes to the reader and read hashers, and Cancel
        /// cancels it once every destination is cancelled.
        /// </summary>
        private readonly CancellationTokenSource m_ReadCancelTokenSource;
        /// <summary>
        /// One per destination, indexed by queue index; a writer and its write hashers share that
        /// token.
        /// </summary>
        private CancellationTokenSource[] m_WriteCancelTokenSources;
        private ThreadProcessSynchronization m_FastLaneProcessSynchronization;
        private ThreadBlockSynchronization m_FastLaneBlockSynchronization;
        private readonly FileIOParameters m_FileCopyParameters;
        /// <summary>
        /// One per processor, in m_ThreadProcessors order, plus a last slot for the coordinating
        /// loop.
        /// </summary>
        private ManualResetEvent[] m_WaitHandles;
        /// <summary>
        /// Creation order: reader, read hashers, then for each destination its writer followed by
        /// its write hashers.
        /// </summary>
        private IThreadProcessor[] m_ThreadProcessors;
        /// <summary>
        /// One per destination, indexed by queue index; each is shared between that writer and its
        /// write hashers.
        /// </summary>
        private ThreadBlockSynchronization[] m_WriteHashSyncs;
        /// <summary>
        /// Copied from FatalExceptionOnProducer after each process; it stops the loop and is
        /// carried into the block synchronization when it is terminated.
        /// </summary>
        private bool m_FatalException;
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private readonly BufferSizeRules m_BufferSizeRules;

        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Events
        public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

        // Methods
        public FastLaneManager(SourceReadInformation sourceReadInformation, List<DestinationTransferInformation> destinationTransferInformationList, CancellationTokenSource cancelTokenSource, FileIOParameters fileCopyParameters, BufferSizeRules bufferSizeRules, ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue)
        {
            m_ProcessQueue = sourceReadInformation.ProcessQueue;
            m_ReadCancelTokenSource = cancelTokenSource;
            m_FileCopyParameters = fileCopyParameters;
            m_BufferSizeRules = bufferSizeRules;
            m_ResultQueue = resultQueue;

            CreateIThreadProcessors(sourceReadInformation, destinationTransferInformationList, bufferSizeRules);
        }

        /// <summary>
        /// Builds every worker, computes the size of the result array and the number of consumers,
        /// then initializes the process synchronization with both counts.
        /// </summary>
        private void CreateIThreadProcessors(SourceReadInformation sourceReadInformation, List<DestinationTransferInformation> destinationTransferInformationList, BufferSizeRules bufferSizeRules)
        {
            List<IThreadProcessor> processors = new List<IThreadProcessor>();

            if (!m_FileCopyParameters.UseReadHashing)
            {
                // Clearing the caller's legacy lists when hashing is off makes every count below
                // treat them as zero.
                sourceReadInformation.LegacyChecksums.Clear();
            }

            if (!m_FileCopyParameters.UseWriteHashing)
            {
                destinationTransferInformationList.ForEach(dtil => dtil.LegacyChecksums.Clear());
            }

            // Each group reserves 4 slots plus one per legacy checksum. Example: 1 source legacy
            // checksum, and two destinations with 0 and 2, gives 4+1 + (4+0) + (4+2) = 15 slots,
            // indices 0 to 14.
            int resultCount = 4 + sourceReadInformation.LegacyChecksums.Count + destinationTransferInformationList.Sum(dtil => 4 + dtil.LegacyChecksums.Count);
            // Starts with the read hashers; the destination loop adds one per writer plus its
            // write hashers. Example: read hashing on with 1 source legacy checksum gives 2; a
            // hashed destination with 2 legacy checksums adds 4 and an unhashed one adds 1, for a
            // total of 7.
            int consumersNeeded = m_FileCopyParameters.UseReadHashing
                ? 1 + sourceReadInformation.LegacyChecksums.Count
                : 0;

            //Process synchronization fast lane
            m_FastLaneProcessSynchronization = new ThreadProcessSynchronization();

            //Block synchronization fast lane
            m_FastLaneBlockSynchronization = new ThreadBlockSynchronization(m_FileCopyParameters.UseReadHashing ? 1 + sourceReadInformation.LegacyChecksums.Count : 0,
                                     destinationTransferInformationList.Count,
                                     m_FileCopyParameters.BufferSize);

            if (m_FileCopyParameters.UseWriteHashing)
            {
                m_WriteHashSyncs = new ThreadBlockSynchronization[destinationTransferInformationList.Count];
            }
            else
            {
                // Sized to the destination count; the loop below fills every slot.
                m_WriteHashSyncs = new ThreadBlockSynchronization[destinationTransferInformationList.Count];
            }

            m_WriteCancelTokenSources = new CancellationTokenSource[destinationTransferInformationList.Count];

            //ReadProcessor creation
            processors.Add(new ReadProcessor(0, "FastLane ReadProcessor", sourceReadInformation, false, null, ref m_FastLaneProcessSynchronization, ref m_FastLaneBlockSynchronization, m_ReadCancelTokenSource.Token, m_FileCopyParameters));
                      
            // The main read hasher takes index 1 and source legacy hashers take 4, 5 and so on,
            // all reading the shared block stream.
            if (m_FileCopyParameters.UseReadHashing)
            {
                //Read HashProcessors creation
                processors.Add(new HashProcessor(1, "FastLane Read HashProcessor", ref m_FastLaneProcessSynchronization, ref m_FastLaneBlockSynchronization, m_ReadCancelTokenSource.Token, m_FileCopyParameters.HashType, m_FileCopyParameters.UseDynamicBufferSize, false));
                for (int index = 0; index < sourceReadInformation.LegacyChecksums.Count; index++)
                {
                    processors.Add(new HashProcessor(4 + index, "FastLane Source Legacy HashProcessor", ref m_FastLaneProcessSynchronization, ref m_FastLaneBlockSynchronization, m_ReadCancelTokenSource.Token, sourceReadInformation.LegacyChecksums[index], m_FileCopyParameters.UseDynamicBufferSize, false));
                }
            }

            int queueIndex = 0;
            // Writer indices start just past the source group, at 4 + source legacy count. For
            // example, with 1 source legacy checksum, the source legacy hasher sits at 4 and the
            // first writer at 5. Each step advances by 4 + that destination's legacy count,
            // matching resultCount.
            int copyThreadIndex = 3 + sourceReadInformation.LegacyChecksums.Count + 1;

            //WriteProcessor, HashProcessors (and legacy HashProcessors) creation
            foreach (DestinationTransferInformation destinationTransferInformation in destinationTransferInformationList)
            {
                // MHL and MHLv2 destinations never get write hashing, whatever the global setting.
                bool useHashingWrite = m_FileCopyParameters.UseWriteHashing &&
                    !destinationTransferInformation.Storage.StorageType.In(StorageType.MHL, StorageType.MHLv2);

                bool writeFileAttributes = m_FileCopyParameters.WriteFileAttributes &&
                    destinationTransferInformation.Storage.StorageType != StorageType.MHLv2;

                // Each destination gets its own copy of the parameters, so per-destination
                // overrides do not touch m_FileCopyParameters; the write cache follows write
                // hashing.
                FileIOParameters destinationFileCopyParameters = new FileIOParameters(m_FileCopyParameters)
                {
                    UseWriteHashing = useHashingWrite,
                    UseWriteCache = useHashingWrite,
                    WriteFileAttributes = writeFileAttributes
                };

                int copyHashCount = useHashingWrite
                    ? 1 + destinationTransferInformation.LegacyChecksums.Count
                    : 0;

                // Created even with zero write hashers, so ResetFastLaneThreads resets it for
                // every destination.
                m_WriteHashSyncs[queueIndex] = new ThreadBlockSynchronization(copyHashCount, 0, m_FileCopyParameters.BufferSize);
                m_WriteCancelTokenSources[queueIndex] = new CancellationTokenSource();

                // The writer takes copyThreadIndex as its leading index and queueIndex for its
                // destination slot. The handler indexes m_WriteCancelTokenSources with the event's
                // index, so that index must lie within the destination count.
                processors.Add(new FastLaneWriteProcessor(copyThreadIndex, queueIndex, "FastLane WriteProcessor", destinationTransferInformation, ref m_FastLaneProcessSynchronization, ref m_FastLaneBlockSynchronization, ref m_WriteHashSyncs[queueIndex], m_WriteCancelTokenSources[queueIndex].Token, destinationFileCopyParameters, bufferSizeRules));
                (processors.Last() as FastLaneWriteProcessor).FatalExceptionOccured += this.FileWriteProcessor_FatalExceptionOccured;

                // One for the writer plus its write hashers, which is zero hashers when write
                // hashing is off.
                consumersNeeded += 1 + copyHashCount;
                if (useHashingWrite)
                {
                    //Write HashProcessors creation
                    processors.Add(new HashProcessor(copyThreadIndex + 1, "FastLane Write HashProcessor", ref m_FastLaneProcessSynchronization, ref m_WriteHashSyncs[queueIndex], m_WriteCancelTokenSources[queueIndex].Token, m_FileCopyParameters.HashType, m_FileCopyParameters.UseDynamicBufferSize, false));

                    for (int index = 0; index < destinationTransferInformation.LegacyChecksums.Count; index++)
                    {
                        processors.Add(new HashProcessor(copyThreadIndex + 4 + index, "FastLane Write Legacy HashProcessor", ref m_FastLaneProcessSynchronization, ref m_WriteHashSyncs[queueIndex], m_WriteCancelTokenSources[queueIndex].Token, destinationTransferInformation.LegacyChecksums[index], m_FileCopyParameters.UseDynamicBufferSize, false));
                    }
                }

                queueIndex++;
                copyThreadIndex += 4 + destinationTransferInformation.LegacyChecksums.Count;
            }
            // Called only after every processor exists, so both counts are final.
            m_FastLaneProcessSynchronization.Initialize(resultCount, consumersNeeded);

            m_WaitHandles = new ManualResetEvent[processors.Count + 1]; // add one for the FastLane Manager
            m_ThreadProcessors = processors.ToArray();
        }

        /// <summary>
        /// Unlike Cancel, this handler never cancels the read source, even when every destination
        /// has failed.
        /// </summary>
        private void FileWriteProcessor_FatalExceptionOccured(object sender, int index, FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo.IFileInformation fileInformation, FileProcessFailure failure)
        {
            m_WriteCancelTokenSources[index].Cancel(); // cancel only the current write run

            string message = string.Empty;
            int errorNumber = -1;
            CopyFileResultFailure copyFailure = new CopyFileResultFailure(fileInformation, failure.Target, failure.BytesProcessed,
                IOLogic.GetFailureReasonByException(failure.Exception, false, out message, out errorNumber), false, message, errorNumber);

            this.FatalExceptionOnProcessor?.Invoke(this, index, copyFailure);
        }

        /// <summary>
        /// On an empty queue nothing is started and the method returns at once.
        /// </summary>
        public void Execute()
        {
            if (m_ProcessQueue.Count > 0)
            {
                int queueIndex = 0;

                //run threads asynchronously
                foreach (IThreadProcessor threadProcessor in m_ThreadProcessors)
                {
                    //run thread asynchronously
                    ManualResetEvent mre = new ManualResetEvent(false);
                    mre.Reset();
                    // The handle slot follows processor order, leaving the last slot for the loop.
                    m_WaitHandles[queueIndex++] = mre;
                    // Since C# 5 each foreach iteration has its own variable, so each work item
                    // runs its own processor. Set sits in finally, so the handle is signalled even
                    // if Execute throws.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            threadProcessor.Execute();
                        }
                        finally
                        {
                            m_Logger.Debug($"{threadProcessor.Name} {threadProcessor.ResultIndex} exited");
                            mre.Set();
                        }
                    });
                }

                //run loop asynchonously
                ManualResetEvent fmre = new ManualResetEvent(false);
                fmre.Reset();
                // The loop is queued after every worker has been queued.
                m_WaitHandles[m_WaitHandles.Length - 1] = fmre;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        this.ProcessIndexedItems();
                    }
                    finally
                    {
                        m_Logger.Debug("FastLane Manager exited");
                        fmre.Set();
                    }
                });

                //wait until end of processing
                WaitHandle.WaitAll(m_WaitHandles);
                // Disposed only after every handle has been signalled.
                Array.ForEach(m_WaitHandles, waitHandle => waitHandle.Dispose());
            }
        }

        /// <summary>
        /// index is a destination's queue index; cancelling twice does nothing more. Example: with
        /// two destinations, Cancel(0) stops only destination 0, and a later Cancel(1) also cancels
        /// the read source.
        /// </summary>
        public void Cancel(int index)
        {
            //cancel thread
            if (!m_WriteCancelTokenSources[index].IsCancellationRequested)
            {
                m_WriteCancelTokenSources[index].Cancel();
            }
            if (m_WriteCancelTokenSources.All(writeCancelTokenSource => writeCancelTokenSource.IsCancellationRequested))
            {
                m_ReadCancelTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Each iteration dequeues one process, publishes it, waits for all workers and enqueues
        /// the results. The loop stops on an empty queue, a fatal producer exception or loss of
        /// critical consumers.
        /// </summary>
        private void ProcessIndexedItems()
        {
            //process items

            while ((m_ProcessQueue.Count > 0) && !m_FatalException && m_FastLaneBlockSynchronization.CriticalConsumersActive)
            {
                IProcess process = m_ProcessQueue.Dequeue();

                ResetFastLaneThreads(process);

                IThreadProcessResult[] processResults = GetResultsFromFastLaneThreads();

                // The process is read back from the shared synchronization object, which
                // ResetFastLaneThreads has just set to the dequeued item. Results are enqueued
                // before the failure checks, so the failing process still reaches the caller.
                m_ResultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(m_FastLaneProcessSynchronization.Process, processResults));

                if (m_FastLaneBlockSynchronization.ProducerFailed)
                {
                    TerminateBlockSynchronization(m_FastLaneBlockSynchronization);
                }
                if (m_FastLaneProcessSynchronization.FatalExceptionOnProducer)
                {
                    TerminateProcessSynchronization(m_FastLaneProcessSynchronization);
                }
                // Set from FatalExceptionOnProducer just before, so on a producer fatal error this
                // branch runs too, and the loop then ends.
                if (m_FatalException)
                {
                    TerminateProcessSynchronization(m_FastLaneProcessSynchronization);
                    TerminateBlockSynchronization(m_FastLaneBlockSynchronization);
                }
            }
            // Publishing null sets FinishedProcessing and pulses, waking every thread still
            // waiting for a process.
            ResetFastLaneThreads(null);
        }

        /// <summary>
        /// Waits under the monitor until every consumer has reported. The results are copied
        /// because the next reset clears the shared array. An exception is dropped, and the array
        /// is returned as far as it was filled.
        /// </summary>
        private IThreadProcessResult[] GetResultsFromFastLaneThreads()
        {
            IThreadProcessResult[] results = new IThreadProcessResult[m_FastLaneProcessSynchronization.ThreadProcessResults.Length];
            Monitor.Enter(m_FastLaneProcessSynchronization);
            try
            {
                while (!m_FastLaneProcessSynchronization.ProcessedByAllThreads)
                {
                    Monitor.Wait(m_FastLaneProcessSynchronization);
                }
                m_FatalException = m_FastLaneProcessSynchronization.FatalExceptionOnProducer;
                Array.Copy(m_FastLaneProcessSynchronization.ThreadProcessResults, results, m_FastLaneProcessSynchronization.ThreadProcessResults.Length);
            }
            catch
            {
                // ignore it!
            }
            finally
            {
                Monitor.Exit(m_FastLaneProcessSynchronization);
            }
            return results;
        }

        /// <summary>
        /// Resets process state, the shared block stream and every destination's write-hash block
        /// stream with the same sizes. Only then does it advance ProcessIndex and PulseAll, so
        /// woken threads see a complete reset. Each block lock is taken inside the process monitor.
        /// </summary>
        private void ResetFastLaneThreads(IProcess process)
        {
            Monitor.Enter(m_FastLaneProcessSynchronization);
            try
            {
                m_FastLaneProcessSynchronization.Process = process;
                int bufferSize = IOLogic.GetOptimalBufferSize(process, m_BufferSizeRules);
                Array.Clear(m_FastLaneProcessSynchronization.ThreadProcessResults, 0, m_FastLaneProcessSynchronization.ThreadProcessResults.Length);
                m_FastLaneProcessSynchronization.ResetProcessedCount();
                m_FastLaneProcessSynchronization.FinishedProcessing = (process == null);
                lock (m_FastLaneBlockSynchronization)
                {
                    m_FastLaneBlockSynchronization.ResetState(m_FileCopyParameters.BufferSize, bufferSize);
                }
                // Every slot is filled by the constructor; the null check skips any slot that is
                // not.
                foreach (ThreadBlockSynchronization writeHashSync in m_WriteHashSyncs)
                {
                    if (writeHashSync != null)
                    {
                        lock (writeHashSync)
                        {
                            writeHashSync.ResetState(m_FileCopyParameters.BufferSize, bufferSize);
                        }
                    }
                }
                m_FastLaneProcessSynchronization.ProcessIndex++;
                Monitor.PulseAll(m_FastLaneProcessSynchronization);
            }
            catch
            {
                // ignore it!
            }
            finally
            {
                Monitor.Exit(m_FastLaneProcessSynchronization);
            }
        }

        /// <summary>
        /// Clears the results, marks processing finished and wakes every thread waiting on the
        /// process monitor.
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
        /// Marks the producer failed, empties the overlap buffer count, carries the fatal flag and
        /// wakes block waiters; the per-destination write-hash synchronizations are left as they
        /// are.
        /// </summary>
        private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
        {
            Monitor.Enter(blockSynchronization);
            blockSynchronization.ProducerFailed = true;
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = m_FatalException;
            Monitor.PulseAll(blockSynchronization);
            Monitor.Exit(blockSynchronization);
        }
    }
}
