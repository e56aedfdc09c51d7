/*
 * Writes one destination of a copy on its own thread. Execute waits on the shared process
 * synchronization for each folder or file the manager publishes, handles it, stores the result in
 * its ResultIndex slot, and then counts itself done. For a file, it takes the producer's blocks
 * from the copy synchronization one at a time and writes them to the stream the storage opens.
 * When write hashing is on, it republishes each written block through the write-hash
 * synchronization, acting as producer for those hashers. On a failure it leaves both
 * synchronizations so neither side waits for it, and a cancel, a lost share or a reached transfer
 * limit ends the loop.
 */
using ExecutionLogic.DataModels;
using ExecutionLogic.Process;
using IBusinessLogic.Entities.BufferSize;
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
    /// <summary>
    /// Writes one destination's folders and files from the copy blocks, and hands every written
    /// block on to the destination's write hashers.
    /// </summary>
    public class FastLaneWriteProcessor : IThreadProcessor
    {
        public delegate void FatalExceptionEventHandler(
            object sender,
            int index,
            IFileInformation fileInformation,
            FileProcessFailure failure);

        /// <summary>
        /// Raised when the destination can take no more files: its network share is gone or its
        /// transfer limit is reached.
        /// </summary>
        public event FatalExceptionEventHandler FatalExceptionOccured;

        protected static readonly log4net.ILog m_Logger =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Slot in m_ProcessSynchronization.ThreadProcessResults that this writer fills for every
        /// process, including skipped ones.
        /// </summary>
        public int ResultIndex { get; private set; }
        public string Name { get; private set; }

        private CancellationToken m_CancelToken;
        private readonly IStorage m_Storage;
        private readonly int m_TransferIndex;
        /// <summary>
        /// Maps a process index to its target path in this destination; an index missing here means
        /// this destination skips that folder or file.
        /// </summary>
        private Dictionary<long, string> m_ProcessList;
        private FileIOParameters m_FileCopyParameters;
        private BufferSizeRules m_BufferSizeRules;

        private ThreadProcessSynchronization m_ProcessSynchronization;
        /// <summary>
        /// Shared with the producer and the other writers: BlockIndex numbers the published block,
        /// and ProcessedByConsumerCount counts the writers that took it.
        /// </summary>
        private ThreadBlockSynchronization m_CopySynchronization;
        /// <summary>
        /// Here this writer is the producer: each block it writes is published again for the
        /// hashers of the written data.
        /// </summary>
        private ThreadBlockSynchronization m_WriteHashSynchronization;
        private bool m_UseWriteHashing;

        private byte[] m_WriteBuffer;
        private long m_TotalBytesWritten;
        /// <summary>
        /// Bytes between progress reports; m_BytesProcessedAfterUpdate counts up towards it across
        /// files.
        /// </summary>
        private long m_ProgressUpdateStep;
        private long m_BytesProcessedAfterUpdate;

        /// <summary>
        /// Once set, Execute counts a fatal consumer failure and leaves its loop after the current
        /// process.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;
        private IProgress<ByteProgress> m_WriteProgress;
        /// <summary>
        /// Runs only while a process is handled, not while waiting for the next one, so the elapsed
        /// time sent with progress leaves out idle time.
        /// </summary>
        private Stopwatch m_StopWatch;
        private string m_ShortFileName;
        private long m_TransferLimit;
        private bool m_CheckTransferLimit;
        private bool m_CheckForFilesPaths;

        /// <summary>
        /// transferIndex is the destination's position, given with FatalExceptionOccured.
        /// writeHashSynchronization may be null when nothing hashes the written blocks.
        /// </summary>
        public FastLaneWriteProcessor(
            int resultIndex,
            int transferIndex,
            string name,
            DestinationTransferInformation transferInformation,
            ref ThreadProcessSynchronization processSynchronization,
            ref ThreadBlockSynchronization copySynchronization,
            ref ThreadBlockSynchronization writeHashSynchronization,
            CancellationToken cancelToken,
            FileIOParameters fileCopyParameters,
            BufferSizeRules bufferSizeRules)
        {
            ResultIndex = resultIndex;
            m_TransferIndex = transferIndex;
            Name = name;
            m_ProcessList = transferInformation.ProcessList;
            m_TransferLimit = transferInformation.TransferLimit;
            // A limit of -1 turns the check off; any other value is decremented by every block
            // written, across all files.
            m_CheckTransferLimit = m_TransferLimit > -1;
            m_CheckForFilesPaths = transferInformation.CheckForFilesPaths;
            m_WriteProgress = transferInformation.WriteProgress;
            m_Storage = transferInformation.Storage;
            m_CancelToken = cancelToken;

            m_ProcessSynchronization = processSynchronization;
            m_CopySynchronization = copySynchronization;
            m_WriteHashSynchronization = writeHashSynchronization;

            m_FileCopyParameters = fileCopyParameters;
            m_BufferSizeRules = bufferSizeRules;
            // Both the synchronization and the setting are needed; without either, blocks are
            // never handed on and TerminateWriteHashSynchronization does nothing.
            m_UseWriteHashing = m_WriteHashSynchronization != null && m_FileCopyParameters.UseWriteHashing;

            // Sized from the parameters here; with a dynamic buffer size it is replaced per file,
            // so a copy of a full overlap buffer always fits.
            m_WriteBuffer = new byte[m_FileCopyParameters.BufferSize];
            m_StopWatch = new Stopwatch();

            CalculateProgressUpdateStep(transferInformation.TotalBytesToProcess);
        }

        public void Execute()
        {
            // Counts the processes this writer has seen; it trails
            // m_ProcessSynchronization.ProcessIndex by one while a new process is waiting.
            int localProcessIndex = 0;
            while (!m_ProcessSynchronization.FinishedProcessing && !m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    m_StopWatch.Stop();
                    // A loop rather than a single wait, so a pulse that publishes nothing new (for
                    // example another writer finishing) does not start the same process twice.
                    while (m_ProcessSynchronization.ProcessIndex == localProcessIndex)
                    {
                        // Wait for the manager to publish the next process.
                        Monitor.Wait(m_ProcessSynchronization);
                    }
                    localProcessIndex += 1;
                    m_StopWatch.Start();
                }

                // A process that is neither a folder nor a file leaves the result slot as it was,
                // but is still counted as done below.
                IProcess process = m_ProcessSynchronization.Process;
                if (process is ProcessFolder)
                {
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = CreateDirectory(process as ProcessFolder);
                }
                else if (process is ProcessFile)
                {
                    m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = WriteSingleFile(process as ProcessFile);
                }

                // The counts are raised under the lock and every waiter is pulsed, so the manager
                // can see when each writer has finished the process.
                lock (m_ProcessSynchronization)
                {
                    if (m_FatalExceptionOrCanceled)
                    {
                        m_ProcessSynchronization.FatalExceptionOnConsumerCount += 1;
                    }
                    m_ProcessSynchronization.ProcessedByConsumerCount += 1;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }
        }

        /// <summary>
        /// A folder this destination does not take is reported as skipped.
        /// </summary>
        private IThreadProcessResult CreateDirectory(ProcessFolder processFolder)
        {
            string targetPath;
            // For example, a folder at index 7 with no entry here is a folder this destination
            // does not take.
            if (!m_ProcessList.TryGetValue(processFolder.Index, out targetPath))
            {
                return new FolderProcessSucces() { Skipped = true, Target = string.Empty };
            }

            try
            {
                // A false return becomes an exception, so the catch below turns it into a
                // FolderProcessFailure like any other error.
                if (!m_Storage.CreateFolderIfNotExists(targetPath))
                {
                    throw new IOException($"Folder '{targetPath}' could not be created");
                }

                m_ShortFileName = Path.GetFileName(targetPath);
                ReportProgress();
                return new FolderProcessSucces() { Target = targetPath };
            }
            catch (Exception ex)
            {
                m_Logger.Error($"Exception on creating directory '{targetPath}'. Message: {ex.Message}");
                return new FolderProcessFailure() { Target = targetPath, Exception = ex, Message = ex.Message };
            }
        }

        /// <summary>
        /// A file this destination does not take is reported as skipped, and the producer and the
        /// write hashers are told not to wait for it. A repair with a temporary file writes beside
        /// the target and replaces it once written.
        /// </summary>
        private IThreadProcessResult WriteSingleFile(ProcessFile processFile)
        {
            IThreadProcessResult returnValue = null;
            Stream outputStream = null;
            long totalWrite = 0;
            long blockIndex = 0;
            bool lastBlock = false;

            string targetPath;
            if (!m_ProcessList.TryGetValue(processFile.Index, out targetPath))
            {
                // The producer is told this writer takes none of the file's blocks (0: none taken
                // yet), and the hashers are told no blocks will come.
                LeaveCopySynchronization(0);
                TerminateWriteHashSynchronization();
                return new FileProcessSucces(string.Empty, 0, true);
            }

            bool useTempFile = processFile is ProcessRepair && (processFile as ProcessRepair).UseTempFile;
            // For example, a target of "a.mov" is written as "a.mov.tmp", so the existing file
            // stays whole until the new one is complete.
            string writePath = useTempFile ? targetPath + ".tmp" : targetPath;
            try
            {
                m_ShortFileName = Path.GetFileName(targetPath);
                if (m_CheckForFilesPaths)
                {
                    m_Storage.CreateFolderIfNotExists(m_Storage.GetDirectoryName(targetPath));
                }

                if (m_FileCopyParameters.UseDynamicBufferSize)
                {
                    m_WriteBuffer = new byte[m_CopySynchronization.OverlapBuffer.Length];
                }

                // The stream's own buffer size is chosen from the file's size by the buffer-size
                // rules, apart from m_WriteBuffer.
                outputStream = m_Storage.StreamProvider.GetOutputStream(
                    writePath,
                    processFile.FileInformation,
                    m_BufferSizeRules.GetOptimalBufferSize(processFile.FileInformation.Size),
                    m_FileCopyParameters.UseWriteCache,
                    false,
                    m_CancelToken);

                // Each pass takes and writes one block; the loop ends after the last block or once
                // the producer reports a failure.
                while (!lastBlock && !m_CopySynchronization.ProducerFailed)
                {
                    lastBlock = WriteDataBuffer(outputStream, ref totalWrite, ref blockIndex);
                }

                if (m_CopySynchronization.ProducerFailed)
                {
                    // A fatal producer failure ends this thread too; the write hashers are released.
                    m_FatalExceptionOrCanceled = m_CopySynchronization.FatalExceptionOnProducer;
                    TerminateWriteHashSynchronization();
                    returnValue = new FileProcessFailure(targetPath, totalWrite, "error on producer");
                }
                else
                {
                    // Closed before the move and the attribute write; the finally closes it again.
                    outputStream.Close();
                    if (useTempFile)
                    {
                        // File.Delete does not throw when the target is absent, so a repair of a
                        // missing file still moves the temporary file into place.
                        File.Delete(targetPath);
                        File.Move(writePath, targetPath);
                    }

                    // Times are set once the file is closed, as writing changes them.
                    if (m_FileCopyParameters.WriteFileAttributes && m_Storage.StorageType != StorageType.S3)
                    {
                        IOLogic.SetFileAttributes(targetPath, processFile.FileInformation);
                    }

                    returnValue = new FileProcessSucces(targetPath, totalWrite);
                }
            }
            catch (OperationCanceledException ex)
            {
                // A cancel is always fatal: Execute counts the failure and stops taking processes.
                m_FatalExceptionOrCanceled = true;
                LeaveCopySynchronization(blockIndex);
                TerminateWriteHashSynchronization();
                returnValue = new FileProcessFailure(targetPath, totalWrite, ex.Message, ex);
            }
            catch (Exception ex)
            {
                string message;
                int hResult;
                // The reason only decides whether the failure is fatal; message is the text logged
                // and reported.
                var reason = IOLogic.GetFailureReasonByException(ex, false, out message, out hResult);

                // A lost share or a reached limit fails every later file too.
                m_FatalExceptionOrCanceled = reason == CopyFileFailureReason.AccessingNetworkShareFailed || ex is TransferLimitException;
                // blockIndex tells the copy synchronization whether a block of this file was
                // already counted as taken.
                LeaveCopySynchronization(blockIndex);
                TerminateWriteHashSynchronization();

                m_Logger.Debug($"Exception occured in WriteSingleFile, Fatal = {m_FatalExceptionOrCanceled}, Message: {message}");

                var failure = new FileProcessFailure(targetPath, totalWrite, message, ex);
                if (m_FatalExceptionOrCanceled)
                {
                    // Only fatal failures are raised, with this destination's index, so the
                    // listener can treat the destination as done for all later files.
                    FatalExceptionOccured?.Invoke(this, m_TransferIndex, processFile.FileInformation, failure);
                }
                returnValue = failure;
            }
            finally
            {
                // outputStream is null when opening failed; closing twice does no harm.
                try
                {
                    outputStream.Close();
                    outputStream.Dispose();
                }
                catch
                {
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Takes the next copy block and writes it, then hands it to the write hashers. Returns
        /// true for the last block, and when the producer failed, in which case nothing is
        /// written.
        /// </summary>
        private bool WriteDataBuffer(Stream outputStream, ref long totalWrite, ref long blockIndex)
        {
            int writeLength;
            bool lastBlock;
            bool producerFailed;

            Monitor.Enter(m_CopySynchronization);
            try
            {
                // BlockIndex 0 means the producer has published nothing yet; blockIndex equal to
                // BlockIndex means this writer already took the current block. For example, if the
                // producer published block 3 and this writer holds 2, it takes block 3 and moves
                // to 3, then waits for 4.
                while ((m_CopySynchronization.BlockIndex == 0 || blockIndex == m_CopySynchronization.BlockIndex)
                       && !m_CopySynchronization.ProducerFailed && !m_CancelToken.IsCancellationRequested)
                {
                    // Wait for the producer to publish the next block.
                    Monitor.Wait(m_CopySynchronization);
                }

                // Thrown while the lock is still held; the finally releases it, and the caller's
                // catch leaves the synchronizations.
                m_CancelToken.ThrowIfCancellationRequested();

                // Copied out under the lock, so the producer can refill the overlap buffer as soon
                // as every writer has taken it.
                writeLength = m_CopySynchronization.BytesInOverlapBuffer;
                Buffer.BlockCopy(m_CopySynchronization.OverlapBuffer, 0, m_WriteBuffer, 0, writeLength);
                producerFailed = m_CopySynchronization.ProducerFailed;
                if (!producerFailed)
                {
                    // After a producer failure the block is not counted, as the producer does not
                    // wait for it.
                    m_CopySynchronization.ProcessedByConsumerCount += 1;
                }
                lastBlock = m_CopySynchronization.LastBlock;
                Monitor.PulseAll(m_CopySynchronization);
                // Advanced even after a failure, which keeps blockIndex equal to BlockIndex for
                // the decrement in LeaveCopySynchronization.
                blockIndex += 1;
            }
            finally
            {
                Monitor.Exit(m_CopySynchronization);
            }

            if (producerFailed)
            {
                return true;
            }

            // Checked before writing, so the block that goes past the limit is never written. For
            // example, with 100 bytes left, a 64-byte block leaves 36, and the next 64-byte block
            // makes it -28 and throws.
            if (m_CheckTransferLimit)
            {
                m_TransferLimit -= writeLength;
                if (m_TransferLimit < 0)
                {
                    throw new TransferLimitException();
                }
            }

            outputStream.Write(m_WriteBuffer, 0, writeLength);
            totalWrite += writeLength;
            m_TotalBytesWritten += writeLength;
            m_BytesProcessedAfterUpdate += writeLength;

            // Hashing runs after the write, so the hashers see exactly the bytes passed to the
            // stream.
            if (m_UseWriteHashing)
            {
                CopyWriteBufferToOverlapBuffer(writeLength, lastBlock);
            }

            // A last block always reports, so each file ends with a report. With a step of 10 MB
            // and 4 MB left in the count, subtracting the step makes it -6 MB, so the next report
            // comes 16 MB later.
            if (m_BytesProcessedAfterUpdate > m_ProgressUpdateStep || lastBlock)
            {
                ReportProgress();
                m_BytesProcessedAfterUpdate -= m_ProgressUpdateStep;
            }

            return lastBlock;
        }

        /// <summary>
        /// Publishes a written block to the write hashers once they all took the previous one.
        /// </summary>
        private void CopyWriteBufferToOverlapBuffer(int bytesWritten, bool lastBlock)
        {
            Monitor.Enter(m_WriteHashSynchronization);
            try
            {
                // Waits until every hasher has taken the previous block, because the overlap
                // buffer is overwritten next.
                while (!m_WriteHashSynchronization.ProcessedByAllConsumers && !m_CancelToken.IsCancellationRequested)
                {
                    // Wait for the write hashers to take the previous block.
                    Monitor.Wait(m_WriteHashSynchronization);
                }

                m_CancelToken.ThrowIfCancellationRequested();

                Buffer.BlockCopy(m_WriteBuffer, 0, m_WriteHashSynchronization.OverlapBuffer, 0, bytesWritten);
                m_WriteHashSynchronization.BytesInOverlapBuffer = bytesWritten;
                // The count is reset and BlockIndex raised only after the data is in place, so a
                // hasher woken by the pulse reads a whole block.
                m_WriteHashSynchronization.ProcessedByConsumerCount = 0;
                m_WriteHashSynchronization.ProducerFailed = false;
                m_WriteHashSynchronization.LastBlock = lastBlock;
                m_WriteHashSynchronization.ResetFatalExceptions();
                m_WriteHashSynchronization.BlockIndex += 1;
                Monitor.PulseAll(m_WriteHashSynchronization);
            }
            finally
            {
                Monitor.Exit(m_WriteHashSynchronization);
            }
        }

        /// <summary>
        /// Tells the producer this writer takes no more blocks of the current file, or none at all
        /// after a fatal failure. A block it already took (blockIndex) stops counting as taken, so
        /// that block is not counted twice.
        /// </summary>
        private void LeaveCopySynchronization(long blockIndex)
        {
            lock (m_CopySynchronization)
            {
                // Only when the current block was already taken by this writer; a blockIndex of 0
                // (skipped file or open failure) changes nothing.
                if (blockIndex > 0 && blockIndex == m_CopySynchronization.BlockIndex)
                {
                    m_CopySynchronization.ProcessedByConsumerCount -= 1;
                }

                // The producer tells a writer that leaves for the current file from one that is
                // gone for good by these two counts.
                if (m_FatalExceptionOrCanceled)
                {
                    m_CopySynchronization.FatalExceptionOnCriticalConsumerCount += 1;
                }
                else
                {
                    m_CopySynchronization.ExceptionOnCriticalConsumerCount += 1;
                }
                Monitor.PulseAll(m_CopySynchronization);
            }
        }

        /// <summary>
        /// Releases the write hashers from waiting for blocks that will not come.
        /// </summary>
        private void TerminateWriteHashSynchronization()
        {
            // Without write hashing there are no hashers waiting, so nothing is signalled.
            if (m_UseWriteHashing)
            {
                lock (m_WriteHashSynchronization)
                {
                    // With ProducerFailed set and no bytes in the buffer, the hashers stop waiting
                    // for this file, and for all files when FatalExceptionOnProducer is set.
                    m_WriteHashSynchronization.ProducerFailed = true;
                    m_WriteHashSynchronization.BytesInOverlapBuffer = 0;
                    m_WriteHashSynchronization.FatalExceptionOnProducer = m_FatalExceptionOrCanceled;
                    Monitor.PulseAll(m_WriteHashSynchronization);
                }
            }
        }

        private void ReportProgress()
        {
            // m_TotalBytesWritten covers all files this writer has written, not just the current
            // one.
            m_WriteProgress?.Report(new ByteProgress(m_ShortFileName, m_TotalBytesWritten, m_StopWatch.ElapsedMilliseconds));
        }

        /// <summary>
        /// 1% of the total, at most 50 MiB.
        /// </summary>
        private void CalculateProgressUpdateStep(long totalBytesToProcess)
        {
            // For example, 2 GiB gives 21,474,836 bytes, 10 GiB gives about 107 MB and is capped
            // to 52,428,800, and a total under 100 bytes gives 0, so every block reports.
            m_ProgressUpdateStep = totalBytesToProcess / 100;
            if (m_ProgressUpdateStep > 52428800L)
            {
                m_ProgressUpdateStep = 52428800L;
            }
            m_BytesProcessedAfterUpdate = 0;
        }
    }
}
