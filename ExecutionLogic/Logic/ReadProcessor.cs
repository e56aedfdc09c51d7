/*
 * Acts as the reading producer for the same pair. For each process the manager publishes, it opens
 * the source file, reads it in buffer-sized chunks and publishes each chunk in the shared overlap
 * buffer for the consumers, reporting byte progress along the way. Execute waits for ProcessIndex
 * to change, dispatches on the process type and sets ProcessedByProducer when done. ReadSingleFile
 * runs the read loop, and CopyReadBufferToOverlapBuffer hands a chunk over only after all
 * consumers took the previous one. On failure the block synchronization is terminated so waiting
 * consumers wake up; only cancellation or an unreachable network share is fatal for the whole run.
 */
using IBusinessLogic.Entities.Process;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Utilities.FileSystem;
using Resources.Types;
using IBusinessLogic.Entities.Progress;
using ExecutionLogic.DataModels;
using static ExecutionLogic.Process.IOLogic;
using System.Diagnostics;
using ExecutionLogic.Process;
using System.Threading;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace ExecutionLogic.Logic
{
    public class ReadProcessor : IThreadProcessor
    {
        public int ResultIndex { get; private set; }
        public CancellationToken m_CancelToken;
        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Runs only while a process is being worked on; Execute stops it while waiting, so
        /// reported elapsed time leaves out idle time.
        /// </summary>
        private Stopwatch m_StopWatch;

        private Queue<IProcess> m_ProcessQueue;
        private IProgress<ByteProgress> m_Progress;
        private FileIOParameters m_FileCopyParameters;

        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_BlockSynchronization;
        /// <summary>
        /// Private read target. Chunks are copied into the shared overlap buffer under the lock, so
        /// disk reads can proceed while consumers still use the previous chunk.
        /// </summary>
        private byte[] m_ReadBuffer;

        private long m_TotalBytesRead;
        /// <summary>
        /// Bytes between regular progress reports, set by CalculateProgressUpdateStep.
        /// </summary>
        private long m_ProgressUpdateStep;
        /// <summary>
        /// Bytes read since the last regular report; any overshoot past the step is carried over.
        /// </summary>
        private long m_BytesProcessedAfterUpdate;

        /// <summary>
        /// Set on cancellation or an unreachable network share; ends the Execute loop.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;
        private bool m_SourceIsWriteProtected;
        private bool m_VerificationOrCheckpoint;
        private string m_ShortFileName;
        public String Name { get; private set; }

        public ReadProcessor(int resultIndex, string name, SourceReadInformation readInformation, bool verificationOrCheckpoint, IProgress<ByteProgress> progress, ref ThreadProcessSynchronization processSynchronization, ref ThreadBlockSynchronization blockSynchronization, CancellationToken cancelToken, FileIOParameters fileCopyParameters)
        {
            ResultIndex = resultIndex;
            Name = name;
            m_ProcessQueue = readInformation.ProcessQueue;
            m_Progress = progress;
            m_VerificationOrCheckpoint = verificationOrCheckpoint;
            m_SourceIsWriteProtected = readInformation.Storage.WriteProtected;
            m_CancelToken = cancelToken;
            m_ProcessSynchronization = processSynchronization;
            m_BlockSynchronization = blockSynchronization;
            m_FileCopyParameters = fileCopyParameters;
            m_ReadBuffer = new byte[m_FileCopyParameters.BufferSize];
            m_StopWatch = new Stopwatch();
            CalculateProgressUpdateStep(readInformation.TotalBytesToProcess);
        }

        #region Threaded Execute (part of thread pool)
        public void Execute()
        {
            int localProcessIndex = 0;
            while (!m_ProcessSynchronization.FinishedProcessing && !m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    m_StopWatch.Stop();
                    while (m_ProcessSynchronization.ProcessIndex == localProcessIndex)
                    {
                        // Wait for Read ExecuteMethod to set new process.
                        Monitor.Wait(m_ProcessSynchronization);
                    }
                    localProcessIndex += 1;
                    m_StopWatch.Start();
                }
                // The manager's final null process matches no branch below, so only the producer
                // flag is set and the loop condition then ends the thread.
                IProcess process = m_ProcessSynchronization.Process;
                if (process is ProcessFolder)
                {
                    String directoryName = ((process as ProcessFolder).DirectoryInformation as IDirectoryInformation).FullPath;
                    // Folders need no reading; the result just records the directory path.
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = new FolderProcessSucces() { Target = directoryName };
                }
                else if (process is ProcessFile || process is ProcessRepair)
                {
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = ReadSingleFile(process, m_BlockSynchronization);
                }
                else if (process is ProcessVerify)
                {
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = ReadSingleFile(process, m_BlockSynchronization);
                }
                lock (m_ProcessSynchronization)
                {
                    // This flag, together with the hasher's consumer count, is what the manager
                    // waits for before copying the results.
                    m_ProcessSynchronization.ProcessedByProducer = true;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }
        }

        /// <summary>
        /// Adds bytes handled outside the read loop to the running total and reports at once under
        /// that file's name, without touching the regular-report counter.
        /// </summary>
        public void ForwardByteProgressAndReport(string fileName, long bytes)
        {
            m_ShortFileName = LongPath.Path.GetFileName(fileName);
            m_TotalBytesRead += bytes;
            ReportProgress();
        }

        /// <summary>
        /// Reads one file and publishes it block by block, returning a success with the bytes read
        /// or a failure carrying the exception.
        /// </summary>
        private IThreadProcessResult ReadSingleFile(IProcess process, ThreadBlockSynchronization threadBlockSynchronization)
        {
            IThreadProcessResult threadProcessResult = null;
            FileStream inputFile = null;
            long currentFileReadBytes = 0;
            IFileInformation fileInformation = null;
            if (process is ProcessFile || process is Process.ProcessRepair)
            {
                fileInformation = (process as ProcessFile).FileInformation;
            }
            else if (process is ProcessVerify)
            {
                fileInformation = (process as ProcessVerify).FileInformation;
            }
            try
            {
                m_ShortFileName = LongPath.Path.GetFileName(fileInformation.FullPath);
                ReportProgress();

                if (m_FileCopyParameters.UseDynamicBufferSize)
                {
                    // With dynamic buffers the read size follows the overlap buffer, which may be
                    // resized per file, so a chunk always fits it.
                    m_ReadBuffer = new byte[threadBlockSynchronization.OverlapBuffer.Length];
                }
                int copyBufferSize = m_ReadBuffer.Length;
                // Starting equal to the buffer size makes the loop run at least once, and a short
                // read ends it and marks the last block. Example: with a 1 MiB buffer a 2.5 MiB
                // file reads 1, 1 and 0.5 MiB, the third marked last. A 2 MiB file reads 1, 1 and
                // 0, so an empty last block still signals the end, and an empty file gives one
                // empty last block. The loop also stops once critical consumers exist but none is
                // active or all have failed.
                int readBytesPerBlock = copyBufferSize;
                //Set up filestream
                inputFile = StreamHelper.GetInputStream(
                    fileInformation.FullPath,
                    m_SourceIsWriteProtected, //writeProtectedHardware is old HardwareOverwriteProtected property-
                    m_VerificationOrCheckpoint, //verificationOverride - true for verification or checkpoint, 
                    m_FileCopyParameters.UseAsyncIORead, //UseAsyncIORead
                    m_FileCopyParameters.UseReadCache, //UseCacheForReadingWhenVerificationAndHardwareOverwriteProtected
                    copyBufferSize //bufferSize
                );
                //Copy data
                while (readBytesPerBlock == copyBufferSize &&
                    (!threadBlockSynchronization.HasCriticalConsumers ||
                    threadBlockSynchronization.CriticalConsumersActive &&
                    !threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    //Read from file
                    readBytesPerBlock = inputFile.Read(m_ReadBuffer, 0, copyBufferSize);
                    currentFileReadBytes += readBytesPerBlock;
                    m_TotalBytesRead += readBytesPerBlock;
                    m_BytesProcessedAfterUpdate += readBytesPerBlock;
                    //Update progress regularly
                    if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep)
                    {
                        ReportProgress();
                        // Subtracting the step instead of zeroing keeps the overshoot, so reports
                        // stay about one step apart.
                        m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
                    }
                    //Buffering from synchronized block copy to overlapBuffer
                    CopyReadBufferToOverlapBuffer(threadBlockSynchronization, readBytesPerBlock, readBytesPerBlock < copyBufferSize);
                }

                // A final report per file shows the finished total even when the step was not
                // reached.
                ReportProgress();
                m_BytesProcessedAfterUpdate = 0;
                //Let consumer know that i am done, or inform destinationWriter to finish.
                if (threadBlockSynchronization.HasCriticalConsumers)
                {
                    // If critical consumers stopped, consumers still waiting for a block are
                    // released by terminating the block state, while the read itself still counts
                    // as a success.
                    if (!threadBlockSynchronization.CriticalConsumersActive || threadBlockSynchronization.ExceptionOnAllCriticalConsumers)
                    {
                        TerminateBlockSynchronization(threadBlockSynchronization);
                    }
                }
                threadProcessResult = new FileProcessSucces(fileInformation.FullPath, currentFileReadBytes, false);
            }
            catch (OperationCanceledException oEx)
            {
                // Cancellation comes from CopyReadBufferToOverlapBuffer and is always fatal; both
                // monitors learn of it so the hasher and the manager stop.
                m_FatalExceptionOrCanceled = true;
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProducerFailed = true;
                    m_ProcessSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                }
                
                TerminateBlockSynchronization(threadBlockSynchronization);
                threadProcessResult = new FileProcessFailure(fileInformation.FullPath, currentFileReadBytes, oEx.Message, oEx);
            }
            catch (Exception ex)
            {
                // GetFailureReasonByException classifies the error. NoFailure means it was not
                // recognized, so the file is reopened as a probe.
                var endReason = GetFailureReasonByException(ex, true, out string diagnoseText, out int hResult);
                if (endReason == CopyFileFailureReason.NoFailure)
                {
                    inputFile?.Close();
                    try
                    {
                        //if we are really unlucky, the source is a network share and the ex was about accessing it.
                        inputFile = StreamHelper.GetInputStream(fileInformation.FullPath,
                        m_SourceIsWriteProtected, //writeProtectedHardware is old HardwareOverwriteProtected property
                        m_VerificationOrCheckpoint, //verificationOverride - always Read only in DataVerification, or ReadVerify
                        m_FileCopyParameters.UseAsyncIORead, //UseAsyncIORead
                        m_FileCopyParameters.UseReadCache, //UseCacheForReadingWhenVerificationAndHardwareOverwriteProtected
                        m_ReadBuffer.Length //bufferSize
                        );//find out if problem is network related.
                    }
                    catch (Exception exInner)
                    {
                        // If the probe fails, its exception and reason replace the original ones
                        // in the result.
                        endReason = GetFailureReasonByException(exInner, true, out diagnoseText, out hResult);
                        ex = exInner;
                    }
                }
                // Only an unreachable network share is fatal. Any other error fails just this
                // file, and the reader goes on with the next process.
                m_FatalExceptionOrCanceled = endReason == CopyFileFailureReason.AccessingNetworkShareFailed;
                TerminateBlockSynchronization(threadBlockSynchronization);
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProducerFailed = true;
                    m_ProcessSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                }
                m_Logger.Debug($"Exception occured in ReadSinglefile, Checkpoint/Verification = {m_VerificationOrCheckpoint}, Fatal = {m_FatalExceptionOrCanceled}");
                threadProcessResult = new FileProcessFailure(fileInformation.FullPath, currentFileReadBytes, ex.Message, ex);
            }
            finally
            {
                try
                {
                    // Closes the stream, including one reopened by the probe above; errors here,
                    // also a null stream after a failed open, are ignored.
                    inputFile.Close();
                    inputFile.Dispose();
                }
                catch
                {
                    //purposefully empty
                }
            }

            return threadProcessResult;
        }
        #endregion Threaded execute (part of thread pool)

        #region threaded helper methods
        /// <summary>
        /// Does nothing when no progress sink was given; otherwise sends the current file name,
        /// total bytes and elapsed working time.
        /// </summary>
        private void ReportProgress()
        {
            m_Progress?.Report(new ByteProgress(m_ShortFileName, m_TotalBytesRead, m_StopWatch.ElapsedMilliseconds, 0));
        }

        /// <summary>
        /// Waits until every consumer took the previous block, then publishes the new one.
        /// Cancellation is noticed only when the monitor is pulsed, since the wait has no timeout.
        /// </summary>
        private void CopyReadBufferToOverlapBuffer(ThreadBlockSynchronization blockSynchronization, int bytesRead, bool lastBlock)
        {
            Monitor.Enter(blockSynchronization);
            try
            {
                //Locked operations, buffer write -read:
                while (!blockSynchronization.ProcessedByAllConsumers && !m_CancelToken.IsCancellationRequested)
                {
                    // Wait for Write ExecuteMethod to write buffer to disk.
                    Monitor.Wait(blockSynchronization);
                }
                m_CancelToken.ThrowIfCancellationRequested();
                Buffer.BlockCopy(m_ReadBuffer, 0, blockSynchronization.OverlapBuffer, 0, bytesRead);
                blockSynchronization.BytesInOverlapBuffer = bytesRead;
                // Resetting the count, clearing a ProducerFailed left from an earlier file and
                // resetting the fatal flags prepare the block for a fresh round of consumers.
                blockSynchronization.ProcessedByConsumerCount = 0;
                blockSynchronization.ProducerFailed = false;
                blockSynchronization.LastBlock = lastBlock;
                blockSynchronization.ResetFatalExceptions();
                // Raising BlockIndex is what consumers wait for; they compare it with their own
                // block count.
                blockSynchronization.BlockIndex += 1;
                Monitor.PulseAll(blockSynchronization);
            }
            catch
            {
                throw;
            }
            finally
            {
                Monitor.Exit(blockSynchronization);
            }
        }

        /// <summary>
        /// Marks the producer as failed with an empty buffer and wakes all waiters, so consumers
        /// blocked on a block stop waiting and read no leftover bytes. The fatal flag tells them
        /// whether to stop completely.
        /// </summary>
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
        /// Sets the report step to one percent of the total, capped at 52428800 bytes (50 MiB).
        /// Example: 1 GiB gives 10737418 bytes, while 10 GiB would give 107374182, so the cap
        /// applies. Under 100 bytes the step is 0 and every non-empty read reports.
        /// </summary>
        private void CalculateProgressUpdateStep(long totalBytesToProcess)
        {
            m_ProgressUpdateStep = totalBytesToProcess / 100;
            if (m_ProgressUpdateStep > 52428800L)
            {
                m_ProgressUpdateStep = 52428800L;
            }
            m_BytesProcessedAfterUpdate = 0;
        }
        #endregion
    }
}
