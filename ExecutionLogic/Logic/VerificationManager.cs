/*
 * Runs a verification pass in which one ReadProcessor and one HashProcessor share a process
 * synchronization and a block synchronization, and a third work item feeds them one ProcessVerify
 * after another from ProcessQueue. For each item the manager fills in file information, publishes
 * the process by raising ProcessIndex, waits until both workers report, and enqueues a copy of
 * their results (reader in slot 0, hasher in slot 1) onto the shared result queue. Execute starts
 * the three work items on the thread pool and blocks until all have signalled their events. The
 * run ends when the queue empties, on a fatal error or cancellation, or when consumers are no
 * longer active; a null process then releases the workers.
 */
using ExecutionLogic.DataModels;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Process;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Progress;
using Utilities;
using log4net;
using IBusinessLogic.Entities.BufferSize;
using Utilities.ExtendedClasses;

namespace ExecutionLogic.Logic
{
    public class VerificationManager
    {
        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared with the source read information; an item whose read was cancelled is put back
        /// here.
        /// </summary>
        public Queue<IProcess> ProcessQueue;

        private CancellationTokenSource m_ReadCancelTokenSource;
        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_BlockSynchronization;
        private FileIOParameters m_FileVerificationParameters;
        private bool m_SkipOverMissingOrModifiedFiles;
        private byte[] m_ReadBuffer;

        private long m_TotalBytesRead;
        private ManualResetEvent[] m_WaitHandles;
        private ReadProcessor m_ReadProcessor;
        private HashProcessor m_HashProcessor;
        /// <summary>
        /// Copy of the last results, taken before the next reset clears the shared array.
        /// </summary>
        private IThreadProcessResult[] m_VerificationResults;
        /// <summary>
        /// Taken from the reader's fatal flag after each item; stops the manager loop.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private IProgress<ByteProgress> m_Progress;
        private readonly BufferSizeRules m_BufferSizeRules;

        public VerificationManager(bool skipOverMissingOrModifiedFiles, SourceReadInformation sourceReadInformation, CancellationTokenSource cancelTokenSource, FileIOParameters fileVerificationParameters, BufferSizeRules bufferSizeRules, ref NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> resultQueue)
        {
            m_SkipOverMissingOrModifiedFiles = skipOverMissingOrModifiedFiles;
            m_ReadBuffer = new byte[fileVerificationParameters.BufferSize];

            ProcessQueue = sourceReadInformation.ProcessQueue;
            m_ReadCancelTokenSource = cancelTokenSource;
            m_FileVerificationParameters = fileVerificationParameters;
            m_BufferSizeRules = bufferSizeRules;
            m_ResultQueue = resultQueue;
            m_Progress = sourceReadInformation.ReadProgress;
            CreateIThreadProcessors(sourceReadInformation);
        }

        /// <summary>
        /// Builds the shared synchronization objects before both workers, because each worker keeps
        /// references to them. The reader is marked as verification, and the hasher never skips
        /// files with a known hash. The hasher resizes its buffer per file when the configured
        /// buffer size is 0.
        /// </summary>
        private void CreateIThreadProcessors(SourceReadInformation sourceReadInformation)
        {
            m_ProcessSynchronization = new ThreadProcessSynchronization(2, 1);
            m_BlockSynchronization = new ThreadBlockSynchronization(1, 0, m_FileVerificationParameters.BufferSize);
            m_ReadProcessor = new ReadProcessor(0, "Verification ReadProcessor", sourceReadInformation, true, sourceReadInformation.ReadProgress, ref m_ProcessSynchronization, ref m_BlockSynchronization, m_ReadCancelTokenSource.Token, m_FileVerificationParameters);
            m_HashProcessor = new HashProcessor(1, "Verification HashProcessor", ref m_ProcessSynchronization, ref m_BlockSynchronization, m_ReadCancelTokenSource.Token, m_FileVerificationParameters.HashType, m_FileVerificationParameters.BufferSize == 0, false);
            // Slot 0 is for the manager loop, 1 for the reader and 2 for the hasher.
            m_WaitHandles = new ManualResetEvent[3];
        }

        /// <summary>
        /// Pulses both monitors so every waiting thread rechecks its condition. The block waits
        /// check cancellation only when woken, so this is how a cancellation reaches them.
        /// </summary>
        public void KickSynchronization()
        {
            lock (m_ProcessSynchronization)
            {
                Monitor.PulseAll(m_ProcessSynchronization);
            }
            lock (m_BlockSynchronization)
            {
                Monitor.PulseAll(m_BlockSynchronization);
            }
        }

        public void Execute()
        {
            // With an empty queue nothing is started and the call returns at once.
            if (ProcessQueue.Count > 0)
            {
                //Start Read Processor
                m_WaitHandles[1] = new ManualResetEvent(false);
                m_WaitHandles[1].Reset();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        m_ReadProcessor.Execute();
                    }
                    finally
                    {
                        // Setting the event in finally lets WaitAll return even if a worker
                        // throws.
                        m_WaitHandles[1].Set();
                    }
                });

                //Start Hash Processor
                m_WaitHandles[2] = new ManualResetEvent(false);
                m_WaitHandles[2].Reset();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        m_HashProcessor.Execute();
                    }
                    finally
                    {
                        m_WaitHandles[2].Set();
                    }
                });

                //Start Verification Manager
                m_WaitHandles[0] = new ManualResetEvent(false);
                m_WaitHandles[0].Reset();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        ProcessIndexedItems();
                    }
                    finally
                    {
                        m_Logger.Debug("FastLane Manager exited");
                        m_WaitHandles[0].Set();
                    }
                });

                //Wait until all is completed
                WaitHandle.WaitAll(m_WaitHandles);
                // Events are disposed only after all three work items have finished signalling.
                Array.ForEach(m_WaitHandles, waitHandle => waitHandle.Dispose());
            }
        }

        private void ProcessIndexedItems()
        {
            // ConsumersActive comes from the block state; once no consumer is active, no further
            // items are taken.
            while (ProcessQueue.Count > 0 && !m_FatalExceptionOrCanceled && m_BlockSynchronization.ConsumersActive)
            {
                var process = ProcessQueue.Dequeue();
                //If file, then add information.
                if (process is ProcessVerify)
                {
                    // Only ProcessVerify items are handled; any other item is removed without a
                    // result.
                    IOLogic.AddFileInformationToProcessVerify(process as ProcessVerify);

                    //FastVerification only calculates hashsum on existing targetfiles.
                    if (!m_SkipOverMissingOrModifiedFiles || IOLogic.FileExistsAndNotModified(process as ProcessVerify))
                    {
                        //prepare readSynchronization for the target file to read
                        ResetVerificationThreads(process);
                        //Start Read and Hash sequence
                        m_VerificationResults = GetResultsFromVerificationThreads();

                        //Result must be just enqueued
                        m_ResultQueue.Enqueue(new Tuple<IProcess, IThreadProcessResult[]>(m_ProcessSynchronization.Process,
                            m_VerificationResults));

                        // Slot 0 holds the reader's result. A cancelled read puts the item back,
                        // and because cancellation also sets the fatal flag, the loop then stops
                        // and the item stays queued.
                        if (m_VerificationResults[0] is FileProcessFailure && (m_VerificationResults[0] as FileProcessFailure).Exception is OperationCanceledException)
                        {
                            ProcessQueue.Enqueue(process);
                        }
                    }
                }
                // The block and process states are closed here as well, so no worker stays blocked
                // on a failed or fatal state.
                if (m_BlockSynchronization.ProducerFailed)
                {
                    TerminateBlockSynchronization(m_BlockSynchronization);
                }
                if (m_ProcessSynchronization.FatalExceptionOnProducer)
                {
                    TerminateProcessSynchronization(m_ProcessSynchronization);
                }
                if (m_FatalExceptionOrCanceled)
                {
                    TerminateProcessSynchronization(m_ProcessSynchronization);
                    TerminateBlockSynchronization(m_BlockSynchronization);
                }
            }
            // The final null process sets FinishedProcessing and wakes both workers, ending their
            // loops so Execute's WaitAll can return.
            ResetVerificationThreads(null);
        }

        /// <summary>
        /// Clears all results and marks processing finished, waking waiters so the worker loops can
        /// end.
        /// </summary>
        private void TerminateProcessSynchronization(ThreadProcessSynchronization processSynchronization)
        {
            Monitor.Enter(processSynchronization);
            Array.Clear(processSynchronization.ThreadProcessResults, 0, processSynchronization.ThreadProcessResults.Length);
            processSynchronization.FinishedProcessing = true;
            Monitor.PulseAll(processSynchronization);
            Monitor.Exit(processSynchronization);
        }

        private void TerminateBlockSynchronization(ThreadBlockSynchronization blockSynchronization)
        {
            Monitor.Enter(blockSynchronization);
            blockSynchronization.ProducerFailed = true;
            blockSynchronization.BytesInOverlapBuffer = 0;
            blockSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
            Monitor.PulseAll(blockSynchronization);
            Monitor.Exit(blockSynchronization);
        }

        /// <summary>
        /// Publishes a process, or null to finish, to both workers. All shared state is reset while
        /// holding the process lock, and ProcessIndex is raised last, so a worker that wakes on the
        /// new index sees no results or block state of the previous file.
        /// </summary>
        private void ResetVerificationThreads(IProcess process)
        {
            Monitor.Enter(m_ProcessSynchronization);
            try
            {
                m_ProcessSynchronization.Process = process;
                // The optimal size is computed per process and passed with the configured size to
                // the block reset; with a configured size of 0 both workers resize their buffers
                // to match.
                var fileBufferSize = IOLogic.GetOptimalBufferSize(process, m_BufferSizeRules);
                Array.Clear(m_ProcessSynchronization.ThreadProcessResults, 0, m_ProcessSynchronization.ThreadProcessResults.Length);
                m_ProcessSynchronization.ResetProcessedCount();
                m_ProcessSynchronization.FinishedProcessing = process == null;
                lock (m_BlockSynchronization)
                {
                    m_BlockSynchronization.ResetState(m_FileVerificationParameters.BufferSize, fileBufferSize);
                }

                m_ProcessSynchronization.ProcessIndex += 1;
                Monitor.PulseAll(m_ProcessSynchronization);
            }
            catch { }
            finally
            {
                Monitor.Exit(m_ProcessSynchronization);
            }
        }

        /// <summary>
        /// Blocks until both workers marked this process done, then copies the results so the next
        /// reset's Array.Clear cannot erase what was enqueued.
        /// </summary>
        private IThreadProcessResult[] GetResultsFromVerificationThreads()
        {
            IThreadProcessResult[] cloneResult = new IThreadProcessResult[m_ProcessSynchronization.ThreadProcessResults.Length];
            Monitor.Enter(m_ProcessSynchronization);
            try
            {
                //theead-due-diligence (must be before array.copy)
                while (!m_ProcessSynchronization.ProcessedByAllThreads)
                {
                    Monitor.Wait(m_ProcessSynchronization);
                }
                // The reader's fatal flag is read under the same lock, right after both workers
                // finished.
                m_FatalExceptionOrCanceled = m_ProcessSynchronization.FatalExceptionOnProducer;
                Array.Copy(m_ProcessSynchronization.ThreadProcessResults, cloneResult, m_ProcessSynchronization.ThreadProcessResults.Length);
            }
            catch
            {
            }
            finally
            {
                Monitor.Exit(m_ProcessSynchronization);
            }
            return cloneResult;
        }
    }
}
