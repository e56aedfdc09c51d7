/*
 * Copies a queue of processes to one destination by running a reader, a hash worker and a writer
 * on thread-pool threads, plus a coordinating loop that feeds them one process at a time. The loop
 * publishes each process on a shared ThreadProcessSynchronization and resets the shared
 * ThreadBlockSynchronization that carries blocks from the reader to its consumers. It then waits
 * under the process monitor until every worker has reported, and pushes the process with a copy of
 * their results onto the caller's result queue. A fatal producer failure, or a block stream
 * without active critical consumers, ends the loop early, and the terminate helpers wake any
 * waiting threads. Execute blocks until all four threads have signalled and returns false once a
 * fatal producer exception was seen.
 */
namespace ExecutionLogic.Logic
{
    using ExecutionLogic.DataModels;
    using ExecutionLogic.Process;
    using IBusinessLogic.Entities.BufferSize;
    using IBusinessLogic.Entities.Process;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using Utilities.ExtendedClasses;

    public class CopyManager
    {
        // Fields
        private Queue<IProcess> m_ProcessQueue;
        /// <summary>
        /// Its token is handed to all three workers at construction; this class never cancels it.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private ReadProcessor m_ReadProcessor;
        private HashProcessor m_HashProcessor;
        private FastLaneWriteProcessor m_WriteProcessor;
        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_BlockSynchronization;
        /// <summary>
        /// Replaced by a fresh array for each process, so an array already on the result queue is
        /// never overwritten by a later pass.
        /// </summary>
        private IThreadProcessResult[] m_ProcessResults;
        /// <summary>
        /// Four slots in fixed order: reader, hash worker, writer, coordinating loop.
        /// </summary>
        private ManualResetEvent[] m_WaitHandles;
        private FileIOParameters m_FileCopyParameters;
        private bool m_SourceIsWriteProtected;
        /// <summary>
        /// Copied from FatalExceptionOnProducer after each process completes; it stops the loop,
        /// decides Execute's return value and is carried into the block synchronization when it is
        /// terminated.
        /// </summary>
        private bool m_FatalException;
        /// <summary>
        /// Receives exactly one tuple per dequeued process, in dequeue order.
        /// </summary>
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private readonly BufferSizeRules m_BufferSizeRules;

        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Events
        public event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

        // Methods
        public CopyManager(SourceReadInformation sourceReadInformation, DestinationTransferInformation destinationTransferInformation, CancellationTokenSource cancelTokenSource, FileIOParameters fileCopyParameters, BufferSizeRules bufferSizeRules, ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue)
        {
            // The queue instance is shared with sourceReadInformation, so the loop's Dequeue calls
            // consume the caller's queue.
            m_ProcessQueue = sourceReadInformation.ProcessQueue;
            m_CancellationTokenSource = cancelTokenSource;
            m_FileCopyParameters = fileCopyParameters;
            m_SourceIsWriteProtected = sourceReadInformation.Storage.WriteProtected;
            m_BufferSizeRules = bufferSizeRules;
            // Only the reference is stored; reassigning the caller's variable afterwards does not
            // affect this instance.
            m_ResultQueue = resultQueue;

            // Workers are built here rather than in Execute, so they already exist and share the
            // same synchronization objects before any thread starts.
            CreateIThreadProcessors(sourceReadInformation, destinationTransferInformation, bufferSizeRules);
        }

        /// <summary>
        /// The three workers receive distinct leading indices 0, 1 and 2. They share
        /// m_ProcessSynchronization and m_BlockSynchronization by ref, so all of them coordinate
        /// through the same two objects.
        /// </summary>
        private void CreateIThreadProcessors(SourceReadInformation sourceReadInformation, DestinationTransferInformation destinationTransferInformation, BufferSizeRules bufferSizeRules)
        {
            //Process synchronization
            m_ProcessSynchronization = new ThreadProcessSynchronization(3, 2);

            //Block synchronization between one producer and one consumer
            m_BlockSynchronization = new ThreadBlockSynchronization(1, 1, m_FileCopyParameters.BufferSize);

            //ReadProcessor creation
            m_ReadProcessor = new ReadProcessor(0, "SingleLane ReadProcessor", sourceReadInformation, false, null, ref m_ProcessSynchronization, ref m_BlockSynchronization, m_CancellationTokenSource.Token, m_FileCopyParameters);

            //HashProcessor creation
            m_HashProcessor = new HashProcessor(1, "SingleLane Read HashProcessor", ref m_ProcessSynchronization, ref m_BlockSynchronization, m_CancellationTokenSource.Token, m_FileCopyParameters.HashType, m_FileCopyParameters.UseDynamicBufferSize, false);

            //WriteProcessor creation
            ThreadBlockSynchronization ignoreTbs = null;
            // The writer gets a null write-hash block synchronization and queue index 0, because
            // this lane has no write hashers.
            m_WriteProcessor = new FastLaneWriteProcessor(2, 0, "SingleLane WriteProcessor", destinationTransferInformation, ref m_ProcessSynchronization, ref m_BlockSynchronization, ref ignoreTbs, m_CancellationTokenSource.Token, m_FileCopyParameters, bufferSizeRules);
            // Subscribed so that writer failures reach FatalExceptionOnProcessor as
            // CopyFileResultFailure objects.
            m_WriteProcessor.FatalExceptionOccured += this.WriteProcessor_FatalExceptionOccured;

            // Three workers plus the coordinating loop.
            m_WaitHandles = new ManualResetEvent[4];
        }

        /// <summary>
        /// This handler only reports the failure; nothing is cancelled here. message and errorNumber
        /// are filled by GetFailureReasonByException.
        /// </summary>
        private void WriteProcessor_FatalExceptionOccured(object sender, int index, FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo.IFileInformation fileInformation, FileProcessFailure failure)
        {
            string message = string.Empty;
            int errorNumber = -1;
            CopyFileResultFailure copyFailure = new CopyFileResultFailure(fileInformation, failure.Target, failure.BytesProcessed,
                IOLogic.GetFailureReasonByException(failure.Exception, false, out message, out errorNumber), false, message, errorNumber);

            // The writer's index is forwarded unchanged; with no subscriber the failure is
            // dropped.
            this.FatalExceptionOnProcessor?.Invoke(this, index, copyFailure);
        }

        /// <summary>
        /// On an empty queue no thread is started and the method returns true straight away.
        /// </summary>
        public bool Execute()
        {
            if (m_ProcessQueue.Count > 0)
            {
                //run ReadThread asynchonously
                ManualResetEvent readMre = new ManualResetEvent(false);
                readMre.Reset();
                m_WaitHandles[0] = readMre;
                // Set sits in finally, so the handle is signalled whether Execute returns or
                // throws and WaitAll below is not left waiting on that worker.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        m_ReadProcessor.Execute();
                    }
                    finally
                    {
                        m_Logger.Debug($"{m_ReadProcessor.Name} {m_ReadProcessor.ResultIndex} exited");
                        readMre.Set();
                    }
                });

                //run FileHashAlgorithmAsyncRead asynchonously
                ManualResetEvent hashMre = new ManualResetEvent(false);
                hashMre.Reset();
                m_WaitHandles[1] = hashMre;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        m_HashProcessor.Execute();
                    }
                    finally
                    {
                        m_Logger.Debug($"{m_HashProcessor.Name} {m_HashProcessor.ResultIndex} exited");
                        hashMre.Set();
                    }
                });

                //run WriteThread asynchonously
                ManualResetEvent writeMre = new ManualResetEvent(false);
                writeMre.Reset();
                m_WaitHandles[2] = writeMre;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        m_WriteProcessor.Execute();
                    }
                    finally
                    {
                        m_Logger.Debug($"{m_WriteProcessor.Name} {m_WriteProcessor.ResultIndex} exited");
                        writeMre.Set();
                    }
                });

                //run ProcessIndexedItems Loop asynchonously
                ManualResetEvent loopMre = new ManualResetEvent(false);
                loopMre.Reset();
                m_WaitHandles[3] = loopMre;
                // The loop is queued last, after all three workers have been queued.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        this.ProcessIndexedItems();
                    }
                    finally
                    {
                        m_Logger.Debug("SingleLane Manager exited");
                        loopMre.Set();
                    }
                });

                //wait until end of processing
                WaitHandle.WaitAll(m_WaitHandles);
                // Disposed only after all four handles are signalled; the next call to Execute
                // creates new ones.
                Array.ForEach(m_WaitHandles, waitHandle => waitHandle.Dispose());
            }

            // Only GetResultsFromFastLaneThreads sets the flag, so this is false exactly when a
            // producer reported a fatal exception.
            return !m_FatalException;
        }

        /// <summary>
        /// Each iteration dequeues one process, publishes it, waits for all workers and enqueues
        /// the results. The loop stops on an empty queue, a fatal producer exception or loss of
        /// critical consumers.
        /// </summary>
        private void ProcessIndexedItems()
        {
            while ((m_ProcessQueue.Count > 0) && !m_FatalException && m_BlockSynchronization.CriticalConsumersActive)
            {
                IProcess process = m_ProcessQueue.Dequeue();

                ResetSingleLaneThreads(process);

                m_ProcessResults = GetResultsFromFastLaneThreads();

                // Enqueued before the failure checks, so the results of the failing process still
                // reach the caller.
                m_ResultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(process, m_ProcessResults));

                if (m_BlockSynchronization.ProducerFailed)
                {
                    TerminateBlockSynchronization(m_BlockSynchronization);
                }
                if (m_ProcessSynchronization.FatalExceptionOnProducer)
                {
                    TerminateProcessSynchronization(m_ProcessSynchronization);
                }
                // m_FatalException was just copied from FatalExceptionOnProducer, so on a producer
                // fatal error this branch runs as well, and the loop condition then ends the loop.
                if (m_FatalException)
                {
                    TerminateProcessSynchronization(m_ProcessSynchronization);
                    TerminateBlockSynchronization(m_BlockSynchronization);
                }
            }
            // Publishing null sets FinishedProcessing to true and pulses the monitor, waking every
            // thread waiting on the process synchronization after the last process.
            ResetSingleLaneThreads(null);
        }

        /// <summary>
        /// Monitor.Wait releases the lock while waiting, and the while loop rechecks
        /// ProcessedByAllThreads after each pulse. The results are copied because the next
        /// ResetSingleLaneThreads clears the shared array with Array.Clear.
        /// </summary>
        private IThreadProcessResult[] GetResultsFromFastLaneThreads()
        {
            IThreadProcessResult[] results = new IThreadProcessResult[m_ProcessSynchronization.ThreadProcessResults.Length];
            Monitor.Enter(m_ProcessSynchronization);
            try
            {
                while (!m_ProcessSynchronization.ProcessedByAllThreads)
                {
                    Monitor.Wait(m_ProcessSynchronization);
                }
                m_FatalException = m_ProcessSynchronization.FatalExceptionOnProducer;
                Array.Copy(m_ProcessSynchronization.ThreadProcessResults, results, m_ProcessSynchronization.ThreadProcessResults.Length);
            }
            catch
            {
                // ignore it!
            }
            finally
            {
                Monitor.Exit(m_ProcessSynchronization);
            }
            return results;
        }

        /// <summary>
        /// Order matters: all state is reset before ProcessIndex is advanced and PulseAll is
        /// called, so a woken thread that reacquires the monitor sees the new process in full. The
        /// block lock is nested inside the process monitor.
        /// </summary>
        private void ResetSingleLaneThreads(IProcess process)
        {
            Monitor.Enter(m_ProcessSynchronization);
            try
            {
                m_ProcessSynchronization.Process = process;
                // Also called with null on the final publish after the loop.
                int bufferSize = IOLogic.GetOptimalBufferSize(process, m_BufferSizeRules);
                Array.Clear(m_ProcessSynchronization.ThreadProcessResults, 0, m_ProcessSynchronization.ThreadProcessResults.Length);
                m_ProcessSynchronization.ResetProcessedCount();
                m_ProcessSynchronization.FinishedProcessing = (process == null);
                lock(m_BlockSynchronization)
                {
                    m_BlockSynchronization.ResetState(m_FileCopyParameters.BufferSize, bufferSize);
                }
                m_ProcessSynchronization.ProcessIndex++;
                Monitor.PulseAll(m_ProcessSynchronization);
            }
            catch
            {
                // ignore it!
            }
            finally
            {
                Monitor.Exit(m_ProcessSynchronization);
            }
        }

        /// <summary>
        /// Clears the results and marks processing finished, then wakes every thread waiting on the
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
        /// Marks the producer as failed, empties the overlap buffer count, carries the fatal flag,
        /// then wakes block waiters.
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

    /// <summary>
    /// Raised by both managers with the failing worker's index and the failure built from the
    /// processor's exception.
    /// </summary>
    public delegate void FatalExceptionOnProcessorEventHandler(object sender, int index, IProcessFailure failure);
}
