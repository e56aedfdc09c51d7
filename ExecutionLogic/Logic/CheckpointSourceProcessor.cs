/*
 * Runs the source thread of a checkpoint transfer. For each process published on the shared
 * process synchronization, it reads the source file block by block into the copy block sequence
 * for the writers. It reads the file again into the verification sequence when the file has no
 * stored hash or is marked modified. Folders need no reading and get an immediate success carrying
 * the source path. Results go into ThreadProcessResults at ResultIndex and ResultIndex + 2, and
 * after each process the thread marks itself done and pulses waiters; cancellation or a fatal read
 * failure flags the producer as failed and ends the loop.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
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
    public class CheckpointSourceProcessor : IThreadProcessor
    {
        /// <summary>
        /// Checked in each block hand-off wait; cancelling turns the next hand-off into an
        /// OperationCanceledException, which ReadSingleFile treats as fatal.
        /// </summary>
        public CancellationToken m_CancelToken;

        protected static readonly log4net.ILog m_Logger =
            log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public int ResultIndex { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Runs only from the end of the copy read until the next wait, so reported elapsed time
        /// covers the verification phase.
        /// </summary>
        private Stopwatch m_StopWatch;

        private Queue<IBusinessLogic.Entities.Process.IProcess> m_ProcessQueue;
        private IProgress<ByteProgress> m_VerificationProgress;
        private DataModels.FileIOParameters m_FileCopyParameters;

        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_CopySynchronization;
        private ThreadBlockSynchronization m_VerificationSynchronization;

        private byte[] m_ReadBuffer;
        private long m_TotalBytesRead;

        private long m_ProgressUpdateStep;
        private long m_BytesProcessedAfterUpdate;

        private bool m_FatalExceptionOrCanceled;
        private string m_ShortFileName;
        /// <summary>
        /// Passed as the blockingStream argument when opening a file for the copy read.
        /// </summary>
        private bool m_SourceIsWriteProtected;

        public CheckpointSourceProcessor(
            int resultIndex,
            string name,
            SourceReadInformation readInformation,
            IProgress<ByteProgress> verificationProgress,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization copySynchronization,
            ref ThreadBlockSynchronization verificationSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileCopyParameters)
        {
            ResultIndex = resultIndex;
            Name = name;

            m_ProcessQueue = readInformation.ProcessQueue;

            m_VerificationProgress = verificationProgress;

            m_SourceIsWriteProtected = readInformation.Storage.WriteProtected;

            m_CancelToken = cancelToken;

            m_ProcessSynchronization = processSynchronization;
            m_CopySynchronization = copySynchronization;
            m_VerificationSynchronization = verificationSynchronization;

            m_FileCopyParameters = fileCopyParameters;

            // Sized from BufferSize at first; UseDynamicBufferSize replaces it per read with one
            // sized to the target sequence's overlap buffer.
            m_ReadBuffer = new byte[m_FileCopyParameters.BufferSize];

            m_StopWatch = new Stopwatch();

            CalculateProgressUpdateStep(readInformation.TotalBytesToProcess);
        }

        public void Execute()
        {
            var currentProcessIndex = 0;

            while (!m_ProcessSynchronization.FinishedProcessing && !m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    m_StopWatch.Stop();

                    // Same index handshake as the destination threads: sleep until ProcessIndex
                    // moves past the count of processes taken.
                    while (m_ProcessSynchronization.ProcessIndex == currentProcessIndex)
                        Monitor.Wait(m_ProcessSynchronization);

                    currentProcessIndex++;
                }

                var process = m_ProcessSynchronization.Process;

                // Folders are only created by the destinations, so the source simply reports
                // success with the source folder's path.
                if (process is ProcessFolder)
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex]
                        = new FolderProcessSucces()
                        {
                            Target = ((ProcessFolder)process).DirectoryInformation.FullPath
                        };
                else if (process is ProcessFile)
                {
                    // The copy read runs first and sends no progress; only the verification side
                    // reports bytes.
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex]
                        = ReadSingleFile(process, m_CopySynchronization, false);
                    m_StopWatch.Start();
                    var processFile = process as ProcessFile;
                    // A file with a stored hash that is not modified skips the verification read
                    // entirely.
                    if (string.IsNullOrEmpty(processFile.Hash) || processFile.Modified == true)
                    {
                        m_ProcessSynchronization.ThreadProcessResults
                                [ResultIndex + 2]
                                    = ReadSingleFile(process, m_VerificationSynchronization, true);
                    }
                    else
                    {
                        // Counting the skipped file's size keeps verification progress in step
                        // with the total even though nothing was read.
                        m_TotalBytesRead += processFile.FileInformation.Size;
                        ReportProgress();
                    }
                }

                lock (m_ProcessSynchronization)
                {
                    // The source counts once toward ProcessedByConsumerCount, whereas each
                    // destination adds two.
                    m_ProcessSynchronization.ProcessedByProducer = true;
                    m_ProcessSynchronization.ProcessedByConsumerCount++;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }
        }

        /// <summary>
        /// Streams one file into threadBlockSynchronization as its producer. Verification reads use
        /// fixed stream options and report progress; copy reads take their options from
        /// FileIOParameters. The method returns a success with the bytes read or a failure, and
        /// failures also flag the producer on the process synchronization.
        /// </summary>
        private IThreadProcessResult ReadSingleFile(
            IProcess process,
            ThreadBlockSynchronization threadBlockSynchronization,
            bool verification)
        {
            IThreadProcessResult returnValue = null;

            FileStream inputStream = null;

            long totalReadLength = 0;

            IFileInformation fileInformation = null;

            if (process is ProcessFile || process is ProcessRepair)
            {
                fileInformation = (process as ProcessFile).FileInformation;
            }
            else if (process is ProcessVerify)
            {
                fileInformation = ((ProcessVerify)process).FileInformation;
            }

            try
            {
                m_ShortFileName = Path.GetFileName(fileInformation.FullPath);

                if (verification)
                {
                    ReportProgress();
                }

                if (m_FileCopyParameters.UseDynamicBufferSize)
                {
                    m_ReadBuffer = new byte[threadBlockSynchronization.OverlapBuffer.Length];
                }

                var bufferLength = m_ReadBuffer.Length;
                int readLength;

                // Positional arguments follow GetInputStream's order: path, blockingStream,
                // sequentialScan, useAsync, useReadCache, bufferSize.
                if (verification)
                {
                    inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                        fileInformation.FullPath,
                        false,
                        true,
                        false,
                        false,
                        bufferLength);
                }
                else
                {
                    inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                        fileInformation.FullPath,
                        m_SourceIsWriteProtected,
                        true,
                        m_FileCopyParameters.UseAsyncIORead,
                        m_FileCopyParameters.UseReadCache,
                        bufferLength);
                }

                // The do-while always publishes at least one block, so an empty file sends one
                // zero-length block flagged as last and consumers still see the file end.
                do
                {
                    readLength = inputStream.Read(m_ReadBuffer, 0, bufferLength);

                    totalReadLength += readLength;

                    if (verification)
                    {
                        m_TotalBytesRead += readLength;
                        m_BytesProcessedAfterUpdate += readLength;

                        if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep)
                        {
                            ReportProgress();
                            m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
                        }
                    }

                    // A read shorter than the buffer marks the last block; a file that is an exact
                    // multiple of the buffer ends with an extra zero-length block.
                    CopyReadBufferToOverlapBuffer(
                        threadBlockSynchronization,
                        readLength,
                        readLength < bufferLength);
                } while (readLength == bufferLength
                            && (!threadBlockSynchronization.HasCriticalConsumers
                               || threadBlockSynchronization.CriticalConsumersActive
                                   && !threadBlockSynchronization.ExceptionOnAllCriticalConsumers));

                if (verification)
                {
                    ReportProgress();
                }

                // Reset after both copy and verification reads, so each read starts counting
                // toward the step from zero.
                m_BytesProcessedAfterUpdate = 0;

                // Ends the sequence when the loop stopped before the last block because all
                // critical consumers had failed, so consumers still waiting are released. After the
                // last block a writer that is done with the file counts as one that left it, and
                // ending the sequence then would fail the hashers still finishing that file.
                if (readLength == bufferLength
                    && threadBlockSynchronization.HasCriticalConsumers
                    && (!threadBlockSynchronization.CriticalConsumersActive
                        || threadBlockSynchronization.ExceptionOnAllCriticalConsumers))
                {
                    TerminateBlockSynchronization(threadBlockSynchronization);
                }

                returnValue = new FileProcessSucces(fileInformation.FullPath, totalReadLength);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation marks the producer failed and fatal on the process synchronization
                // as well, then ends the block sequence so consumers stop waiting.
                m_FatalExceptionOrCanceled = true;
                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProducerFailed = true;
                    m_ProcessSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                }
                TerminateBlockSynchronization(threadBlockSynchronization);

                returnValue = new FileProcessFailure(fileInformation.FullPath, totalReadLength, ex.Message, ex);
            }
            catch (Exception ex)
            {
                string message;
                int hResult;
                // Classifies the exception; NoError means the failure was not recognised.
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
                        if (verification)
                        {
                            inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                                fileInformation.FullPath,
                                false,
                                true,
                                false,
                                false,
                                m_ReadBuffer.Length);
                        }
                        else
                        {
                            inputStream = Utilities.FileSystem.StreamHelper.GetInputStream(
                                fileInformation.FullPath,
                                m_SourceIsWriteProtected,
                                true,
                                m_FileCopyParameters.UseAsyncIORead,
                                m_FileCopyParameters.UseReadCache,
                                m_ReadBuffer.Length);
                        }
                    }
                    catch (Exception innerEx)
                    {
                        reason = IOLogic.GetFailureReasonByException(
                            innerEx,
                            forSource: true,
                            exceptionMessage: out message,
                            hResult: out hResult);

                        // The returned failure then describes the reopen error instead of the
                        // original exception.
                        ex = innerEx;
                    }
                }

                // Only a cancel reason is fatal, but every failure flags ProducerFailed on the
                // process synchronization below.
                m_FatalExceptionOrCanceled = reason == CopyFileFailureReason.CopyCanceled;
                TerminateBlockSynchronization(threadBlockSynchronization);

                lock (m_ProcessSynchronization)
                {
                    m_ProcessSynchronization.ProducerFailed = true;
                    m_ProcessSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                }

                m_Logger.Debug($"Exception occured in ReadSinglefile, Fatal = {m_FatalExceptionOrCanceled}");

                returnValue = new FileProcessFailure(fileInformation.FullPath, totalReadLength, ex.Message, ex);
            }
            finally
            {
                // calling close covers the usingless cases
                try
                {
                    // The empty catch also absorbs the case where opening failed and inputStream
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
        /// Reports cumulative verification bytes with elapsed time; unlike the destination report,
        /// it carries no transfer index.
        /// </summary>
        private void ReportProgress()
        {
            if (m_VerificationProgress != null)
            {
                m_VerificationProgress.Report(
                    new ByteProgress(
                        m_ShortFileName,
                        m_TotalBytesRead,
                        m_StopWatch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Waits under the block lock until all consumers took the previous block or cancellation
        /// is requested, then publishes this block, bumps BlockIndex and wakes all waiters.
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

                // Throws OperationCanceledException when woken by cancellation, so the new block
                // is never published.
                m_CancelToken.ThrowIfCancellationRequested();

                //Copying readbuffer to shared overlap buffer
                Buffer.BlockCopy(m_ReadBuffer, 0, blockSynchronization.OverlapBuffer, 0, bytesRead);
                blockSynchronization.BytesInOverlapBuffer = bytesRead;
                blockSynchronization.ProcessedByConsumerCount = 0;
                blockSynchronization.ProducerFailed = false;
                blockSynchronization.LastBlock = lastBlock;
                blockSynchronization.ResetFatalExceptions();
                // Consumers wait for BlockIndex to differ from the value they last took; this
                // increment is what releases them.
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
        /// Marks the producer failed with an empty buffer and a fatal flag, then pulses so waiting
        /// consumers stop and take no more blocks.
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
        /// Report every 1% of the total bytes, capped at 52428800; a total under 100 gives a step
        /// of 0, so every non-empty read reports.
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
