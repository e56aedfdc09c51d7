/*
 * Runs one destination thread of a checkpoint transfer. For each process published on the shared
 * process synchronization, it either creates the target folder or writes a file from blocks taken
 * off the copy block sequence. For a file, unless the storage is tape, it then reads the written
 * file back and feeds those blocks into the verification block sequence, so the thread consumes
 * copy blocks and produces verification blocks. Execute waits for each new process index, stores
 * results in ThreadProcessResults at ResultIndex and ResultIndex + 2, then reports itself done to
 * both synchronizations. Write and verification use separate stopwatches and reporters but share
 * one byte counter for the update step.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Exceptions;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Path = LongPath.Path;

namespace ExecutionLogic.Logic
{
    public partial class CheckpointDestinationProcessor : IThreadProcessor
    {
        /// <summary>
        /// Public so the coordinating code can share the token; every block wait below also checks
        /// it. The wait for the next process needs none: the manager always publishes the next
        /// process, or null at the end.
        /// </summary>
        public CancellationToken m_CancelToken;

        public delegate void FatalExceptionEventHandler(
            object sender,
            int index,
            IFileInformation fileInformation,
            FileProcessFailure failure);

        public event FatalExceptionEventHandler FatalExceptionOccured;

        protected static readonly log4net.ILog m_Logger =
            log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly IStorage m_Storage;

        public int ResultIndex { get; private set; }
        public string Name { get; private set; }

        private Stopwatch m_WriteStopWatch;
        private Stopwatch m_VerificationStopWatch;

        /// <summary>
        /// Maps a process index to this destination's target path; an index that is not in the map
        /// makes CreateDirectory report the folder as skipped.
        /// </summary>
        private Dictionary<long, string> m_ProcessList;
        private DataModels.FileIOParameters m_FileCopyParameters;

        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_CopySynchronization;
        private ThreadBlockSynchronization m_VerificationSynchronization;

        /// <summary>
        /// Buffer used when reading the written file back for verification; UseDynamicBufferSize
        /// can replace it with one sized to the verification overlap buffer.
        /// </summary>
        private byte[] m_ReadBuffer;
        private long m_TotalBytesRead;

        /// <summary>
        /// Holds a private copy of the current copy block, so the shared overlap buffer is released
        /// before the slower disk write runs.
        /// </summary>
        private byte[] m_WriteBuffer;
        private long m_TotalBytesWritten;

        private long m_ProgressUpdateStep;
        /// <summary>
        /// Shared by the write and verification phases; the read-back resets it to 0 when it ends,
        /// so each file's verification starts a fresh count.
        /// </summary>
        private long m_BytesProcessedAfterUpdate;

        /// <summary>
        /// Set on cancellation or a fatal failure; it ends the Execute loop and makes the
        /// end-of-process counters record this thread as fatal.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;
        private IProgress<ByteProgress> m_WriteProgress;
        private IProgress<ByteProgress> m_VerificationProgress;
        private string m_ShortFileName;
        /// <summary>
        /// Remaining byte budget for every file this processor writes, since WriteDataBuffer lowers
        /// it block by block across files.
        /// </summary>
        private long m_TransferLimit;
        private bool m_CheckTransferLimit;
        private bool m_CheckForFilesPaths;
        private int m_TransferIndex;

        public CheckpointDestinationProcessor(
            int resultIndex,
            int transferIndex,
            string name,
            DestinationTransferInformation transferInformation,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization copySynchronization,
            ref ThreadBlockSynchronization verificationSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileCopyParameters)
        {
            ResultIndex = resultIndex;
            m_TransferIndex = transferIndex;
            Name = name;
            m_ProcessList = transferInformation.ProcessList;
            m_TransferLimit = transferInformation.TransferLimit;
            // A limit of 0 is still checked, so the first non-empty block throws; only negative
            // limits turn the check off.
            m_CheckTransferLimit = m_TransferLimit > -1;
            m_CheckForFilesPaths = transferInformation.CheckForFilesPaths;
            m_WriteProgress = transferInformation.WriteProgress;
            m_VerificationProgress = transferInformation.VerificationProgress;
            m_CancelToken = cancelToken;

            m_ProcessSynchronization = processSynchronization;
            m_CopySynchronization = copySynchronization;
            m_VerificationSynchronization = verificationSynchronization;

            m_FileCopyParameters = fileCopyParameters;

            m_ReadBuffer = new byte[m_FileCopyParameters.BufferSize];
            m_WriteBuffer = new byte[m_FileCopyParameters.BufferSize];

            m_Storage = transferInformation.Storage;

            m_WriteStopWatch = new Stopwatch();
            m_VerificationStopWatch = new Stopwatch();

            CalculateProgressUpdateStep(transferInformation.TotalBytesToProcess);
        }

        public void Execute()
        {
            // Local count of processes taken. It is compared with the shared ProcessIndex, which
            // moves on when a new process is published.
            var currentProcessIndex = 0;

            while (!m_ProcessSynchronization.FinishedProcessing && !m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    // Both stopwatches are paused while idle, so the reported elapsed times
                    // exclude the wait for the next process.
                    m_WriteStopWatch.Stop();
                    m_VerificationStopWatch.Stop();

                    // Example: after taking process 1, currentProcessIndex is 1, and the thread
                    // sleeps until ProcessIndex becomes 2.
                    while (m_ProcessSynchronization.ProcessIndex == currentProcessIndex)
                        Monitor.Wait(m_ProcessSynchronization);

                    currentProcessIndex++;
                    m_WriteStopWatch.Start();
                }

                var process = m_ProcessSynchronization.Process;

                if (process is ProcessFolder)
                {
                    var processFolder = process as ProcessFolder;

                    // Reports with the counters so far before the folder is made; CreateDirectory
                    // reports again with the folder's name when it succeeds.
                    ReportWriteProgress();
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex]
                        = CreateDirectory(processFolder.DirectoryInformation, processFolder.Index);
                }
                else if (process is ProcessFile)
                {
                    var processFile = process as ProcessFile;
                    string targetPath;

                    // WriteSingleFile hands back the path it wrote through targetPath, and the
                    // read-back below opens that path.
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex]
                        = WriteSingleFile(
                            processFile.FileInformation,
                            processFile.Index,
                            m_CheckTransferLimit,
                            m_CheckForFilesPaths,
                            out targetPath);

                    // Write time stops here and verification time starts, so the two progress
                    // streams measure separate phases.
                    m_WriteStopWatch.Stop();
                    m_VerificationStopWatch.Start();
                    // Tape storage gets no read-back, and the ResultIndex + 2 slot is not assigned
                    // for that file.
                    if (m_Storage.StorageType != StorageType.Tape)
                    {
                        m_ProcessSynchronization.ThreadProcessResults[ResultIndex + 2]
                            = ReadSingleFileForVerification(targetPath, m_VerificationSynchronization);
                    }
                }

                lock (m_ProcessSynchronization)
                {
                    // The writer registers itself on the copy sequence as a critical consumer that
                    // has left the current file, counted as fatal when cancelled or failed, and
                    // wakes the producer waiting on that count.
                    lock (m_CopySynchronization)
                    {
                        if (m_FatalExceptionOrCanceled)
                            m_CopySynchronization.FatalExceptionOnCriticalConsumerCount++;
                        else
                            m_CopySynchronization.ExceptionOnCriticalConsumerCount++;
                        Monitor.PulseAll(m_CopySynchronization);
                    }

                    if (m_FatalExceptionOrCanceled)
                        m_ProcessSynchronization.FatalExceptionOnConsumerCount += 2;

                    // Adds two whatever the storage type, matching the two result slots this
                    // thread is responsible for.
                    m_ProcessSynchronization.ProcessedByConsumerCount += 2;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }
        }

        /// <summary>
        /// Reads the file just written back from fileName and publishes each block to the
        /// verification sequence as its producer. It returns a success with the bytes read or a
        /// failure, and on every failure path it ends the sequence so waiting consumers are
        /// released.
        /// </summary>
        private IThreadProcessResult ReadSingleFileForVerification(
            string fileName,
            ThreadBlockSynchronization threadBlockSynchronization)
        {
            IThreadProcessResult returnValue = null;

            FileStream inputStream = null;

            long totalReadLength = 0;

            try
            {
                m_ShortFileName = Path.GetFileName(fileName);
                ReportVerificationProgress();

                if (m_FileCopyParameters.UseDynamicBufferSize)
                {
                    // Read size must equal the overlap buffer length, because a short read is what
                    // marks the last block.
                    m_ReadBuffer = new byte[m_VerificationSynchronization.OverlapBuffer.Length];
                }

                var bufferLength = m_ReadBuffer.Length;
                // Starting readLength at bufferLength makes the loop run at least once; an empty
                // file yields one zero-length block flagged as last.
                var readLength = bufferLength;

                inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                    fileName,
                    blockingStream: false,
                    sequentialScan: true,
                    useAsync: false,
                    useReadCache: false,
                    bufferSize: bufferLength);

                // Keeps reading while the previous read filled the buffer and either there are no
                // critical consumers or some are still active and not all have failed.
                while (readLength == bufferLength
                        && (!threadBlockSynchronization.HasCriticalConsumers
                            || threadBlockSynchronization.CriticalConsumersActive
                                && !threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    readLength = inputStream.Read(m_ReadBuffer, 0, bufferLength);

                    totalReadLength += readLength;
                    m_TotalBytesRead += readLength;
                    m_BytesProcessedAfterUpdate += readLength;

                    // Only crossing the step triggers a report; subtracting the step keeps the
                    // remainder toward the next one.
                    if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep)
                    {
                        ReportVerificationProgress();
                        m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
                    }

                    // Example with an 8192-byte buffer and a 16384-byte file: reads of 8192, 8192
                    // and 0 give three blocks, and only the empty third one is flagged last.
                    CopyReadBufferToOverlapBuffer(
                        threadBlockSynchronization,
                        readLength,
                        readLength < bufferLength);
                }

                ReportVerificationProgress();
                // Reset here so the next file's write progress does not inherit verification
                // bytes.
                m_BytesProcessedAfterUpdate = 0;

                // All critical consumers have stopped or failed, so the sequence is ended to
                // release any thread still waiting on it.
                if (threadBlockSynchronization.HasCriticalConsumers
                    && (!threadBlockSynchronization.CriticalConsumersActive
                        || threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    TerminateBlockSynchronization(threadBlockSynchronization);
                }

                returnValue = new FileProcessSucces(fileName, totalReadLength);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is always fatal; ending the block sequence lets consumers blocked
                // on it see ProducerFailed.
                m_FatalExceptionOrCanceled = true;
                TerminateBlockSynchronization(threadBlockSynchronization);
                returnValue = new FileProcessFailure(fileName, totalReadLength, ex.Message, ex);
            }
            catch (Exception ex)
            {
                string message;
                int hResult;
                // Classifies the exception; NoError means it was not recognised as a known
                // failure.
                var reason = IOLogic.GetFailureReasonByException(
                    ex,
                    forSource: true,
                    exceptionMessage: out message,
                    hResult: out hResult);

                //We want to avoid the second attempt below if the getinputstream fails with a known exception type,
                //so the assumption is that this will avoid opening the inputstream against a locked file.
                if (reason == CopyFileFailureReason.NoError)
                {
                    inputStream?.Close();
                    try
                    {
                        inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                            fileName,
                            blockingStream: false,
                            sequentialScan: true,
                            useAsync: false,
                            useReadCache: false,
                            bufferSize: m_ReadBuffer.Length);
                    }
                    catch (Exception innerEx)
                    {
                        reason = IOLogic.GetFailureReasonByException(
                            innerEx,
                            forSource: true,
                            exceptionMessage: out message,
                            hResult: out hResult);

                        // The failure record then carries the reopen error rather than the
                        // original one.
                        ex = innerEx;
                    }
                }

                // Only a cancel reason is fatal; other failures are returned as results, and
                // Execute continues with the next process.
                m_FatalExceptionOrCanceled = reason == CopyFileFailureReason.CopyCanceled;
                TerminateBlockSynchronization(threadBlockSynchronization);

                m_Logger.Debug(
                    $"Exception occured in ReadSingleFileForVerification, Fatal = {m_FatalExceptionOrCanceled}");

                returnValue = new FileProcessFailure(fileName, totalReadLength, ex.Message, ex);
            }
            finally
            {
                try
                {
                    // The empty catch also covers the case where the stream was never opened and
                    // is still null.
                    inputStream.Close();
                    inputStream.Dispose();
                }
                catch
                {
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Creates the folder at the target path mapped to index, returning a success, a skipped
        /// success or a failure that keeps the exception and message.
        /// </summary>
        private IThreadProcessResult CreateDirectory(
            IDirectoryInformation directoryInformation,
            long index)
        {
            IThreadProcessResult returnValue = null;
            string targetPath = string.Empty;
            try
            {
                // When the index is absent, TryGetValue sets targetPath to null, so the skipped
                // result's Target is null.
                if (m_ProcessList.TryGetValue(index, out targetPath))
                {
                    IOLogic.CreateDirectory(
                        new IBusinessLogic.Entities.FileSystem.DirectoryInformation(directoryInformation, targetPath));

                    m_ShortFileName = Path.GetFileName(targetPath);
                    ReportWriteProgress();

                    returnValue = new FolderProcessSucces()
                    {
                        Target = targetPath
                    };
                }
                else
                {
                    returnValue = new FolderProcessSucces()
                    {
                        Skipped = true,
                        Target = targetPath
                    };
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and returned rather than thrown, so Execute still reaches
                // its done counters for this process.
                m_Logger.ErrorFormat(
                    "Exception on creating directory '" + targetPath + "'. Message: " + ex.Message);
                returnValue = new FolderProcessFailure()
                {
                    Target = targetPath,
                    Exception = ex,
                    Message = ex.Message
                };
            }

            return returnValue;
        }

        /// <summary>
        /// Cumulative bytes written across all files, with write elapsed time; no report when no
        /// reporter was given.
        /// </summary>
        private void ReportWriteProgress()
        {
            if (m_WriteProgress != null)
            {
                m_WriteProgress.Report(
                    new ByteProgress(
                        m_ShortFileName,
                        m_TotalBytesWritten,
                        m_WriteStopWatch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Also carries m_TransferIndex, which distinguishes this destination's verification
        /// progress from that of other destinations.
        /// </summary>
        private void ReportVerificationProgress()
        {
            if (m_VerificationProgress != null)
            {
                m_VerificationProgress.Report(
                    new ByteProgress(
                        m_ShortFileName,
                        m_TotalBytesRead,
                        m_VerificationStopWatch.ElapsedMilliseconds,
                        m_TransferIndex));
            }
        }

        /// <summary>
        /// Producer side of a block hand-off: under the block lock it waits until every consumer
        /// has taken the previous block, then publishes the new one and wakes them.
        /// </summary>
        private void CopyReadBufferToOverlapBuffer(
            ThreadBlockSynchronization blockSynchronization,
            int bytesRead,
            bool lastBlock)
        {
            Monitor.Enter(blockSynchronization);

            try
            {
                //Waiting for all consumer threads to process overlap buffer
                while (!blockSynchronization.ProcessedByAllConsumers && !m_CancelToken.IsCancellationRequested)
                    Monitor.Wait(blockSynchronization);

                // After a wake caused by cancellation this throws OperationCanceledException,
                // which the read-back catch treats as fatal.
                m_CancelToken.ThrowIfCancellationRequested();

                //Copying readbuffer to shared overlap buffer
                Buffer.BlockCopy(m_ReadBuffer, 0, blockSynchronization.OverlapBuffer, 0, bytesRead);
                blockSynchronization.BytesInOverlapBuffer = bytesRead;
                // Clearing the consumer count and failure state starts a fresh round; consumers
                // compare BlockIndex to see that a new block exists.
                blockSynchronization.ProcessedByConsumerCount = 0;
                blockSynchronization.ProducerFailed = false;
                blockSynchronization.LastBlock = lastBlock;
                blockSynchronization.ResetFatalExceptions();
                blockSynchronization.BlockIndex++;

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
        /// Consumer side of the copy sequence: it takes the next block into m_WriteBuffer under the
        /// lock, then checks the transfer limit and writes to the stream outside the lock. It
        /// returns totalWrite plus the block length and advances the caller's blockIndex.
        /// </summary>
        private long WriteDataBuffer(
            Stream fileStreamWrite,
            long totalWrite,
            ref long blockIndex,
            bool checkTransferLimit,
            out int bytesWritten)
        {
            int writeLength = 0;

            Monitor.Enter(m_CopySynchronization); // Needs m_CopySynchronization for current thread
            try
            {
                // Waits while no block has been published yet (BlockIndex 0) or the caller already
                // took the current one (its blockIndex equals BlockIndex), unless the producer
                // failed or cancellation was requested.
                while ((m_CopySynchronization.BlockIndex == 0
                            || blockIndex == m_CopySynchronization.BlockIndex)
                        && (!m_CopySynchronization.ProducerFailed && !m_CancelToken.IsCancellationRequested))
                {
                    Monitor.Wait(m_CopySynchronization);
                }

                m_CancelToken.ThrowIfCancellationRequested();

                // After TerminateBlockSynchronization, BytesInOverlapBuffer is 0, so a failed
                // producer results in a zero-length write.
                bytesWritten = writeLength = m_CopySynchronization.BytesInOverlapBuffer;
                Buffer.BlockCopy(
                    m_CopySynchronization.OverlapBuffer,
                    0,
                    m_WriteBuffer,
                    0,
                    writeLength);

                // A block from a failed producer is not counted as consumed, and the next
                // published block resets the count anyway.
                if (!m_CopySynchronization.ProducerFailed)
                    m_CopySynchronization.ProcessedByConsumerCount++;

                Monitor.PulseAll(m_CopySynchronization);
                blockIndex++;
            }
            catch
            {
                throw;
            }
            finally
            {
                Monitor.Exit(m_CopySynchronization);
            }

            // A block shorter than the shared buffer ends the file, which forces a final progress
            // report below.
            bool lastBlock = writeLength < m_CopySynchronization.OverlapBuffer.Length;

            if (checkTransferLimit)
            {
                // The limit is lowered before writing, so an overrunning block is never written.
                // Example: with 10000 left and 8192-byte blocks, 1808 remain after the first
                // block, and the second block drives the limit to -6384 and throws.
                m_TransferLimit -= writeLength;
                if (m_TransferLimit < 0)
                    throw new TransferLimitException();
            }

            fileStreamWrite.Write(m_WriteBuffer, 0, writeLength);
            totalWrite += writeLength;
            m_TotalBytesWritten += writeLength;
            m_BytesProcessedAfterUpdate += writeLength;

            if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep || lastBlock)
            {
                ReportWriteProgress();
                m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
            }

            return totalWrite;
        }

        /// <summary>
        /// Ends a block sequence: marks the producer failed with no bytes, records whether that was
        /// fatal, and wakes every waiter so consumer loops stop waiting.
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
        /// Report step is 1% of the total bytes, capped at 52428800. For example, 2000000000 bytes
        /// gives 20000000, while 10000000000 bytes is capped. A total below 100 gives 0, so every
        /// non-empty read reports.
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
    }
}
