using ExecutionLogic.Process;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Storage;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using System;
using System.IO;
using Path = LongPath.Path;

namespace ExecutionLogic.Logic
{
    public partial class CheckpointDestinationProcessor
    {
        /// <summary>
        /// Writes the file at index from the copy blocks to its target path in this destination.
        /// A file the destination does not take is reported as skipped with an empty target path.
        /// A failed write stops taking blocks; Execute tells the producer so once the file is done.
        /// </summary>
        private IThreadProcessResult WriteSingleFile(
            IFileInformation fileInformation,
            long index,
            bool checkTransferLimit,
            bool checkForFilesPaths,
            out string targetPath)
        {
            IThreadProcessResult returnValue = null;
            Stream outputStream = null;
            long totalWrite = 0;
            long blockIndex = 0;
            int bytesWritten;

            if (!m_ProcessList.TryGetValue(index, out targetPath))
            {
                targetPath = string.Empty;
                return new FileProcessSucces(targetPath, 0, true);
            }

            try
            {
                m_ShortFileName = Path.GetFileName(targetPath);
                if (checkForFilesPaths)
                {
                    m_Storage.CreateFolderIfNotExists(m_Storage.GetDirectoryName(targetPath));
                }

                if (m_FileCopyParameters.UseDynamicBufferSize)
                {
                    m_WriteBuffer = new byte[m_CopySynchronization.OverlapBuffer.Length];
                }

                outputStream = m_Storage.StreamProvider.GetOutputStream(
                    targetPath,
                    fileInformation,
                    m_WriteBuffer.Length,
                    m_FileCopyParameters.UseWriteCache,
                    false,
                    m_CancelToken);

                // A block shorter than the buffer is the last one; after a producer failure the
                // block is empty.
                do
                {
                    totalWrite = WriteDataBuffer(outputStream, totalWrite, ref blockIndex, checkTransferLimit, out bytesWritten);
                } while (bytesWritten == m_CopySynchronization.OverlapBuffer.Length && !m_CopySynchronization.ProducerFailed);

                if (m_CopySynchronization.ProducerFailed)
                {
                    m_FatalExceptionOrCanceled = m_CopySynchronization.FatalExceptionOnProducer;
                    returnValue = new FileProcessFailure(targetPath, totalWrite, "error on producer");
                }
                else
                {
                    outputStream.Close();

                    // Times are set once the file is closed, as writing changes them.
                    if (m_FileCopyParameters.WriteFileAttributes && m_Storage.StorageType != StorageType.S3)
                    {
                        IOLogic.SetFileAttributes(targetPath, fileInformation);
                    }

                    returnValue = new FileProcessSucces(targetPath, totalWrite);
                }
            }
            catch (Exception ex)
            {
                m_FatalExceptionOrCanceled = ex is OperationCanceledException;

                // A block already taken stops counting as taken: Execute counts this writer out of
                // the file, and the block must not count twice.
                lock (m_CopySynchronization)
                {
                    if (blockIndex > 0 && blockIndex == m_CopySynchronization.BlockIndex)
                    {
                        m_CopySynchronization.ProcessedByConsumerCount -= 1;
                    }
                }

                m_Logger.Debug($"Exception occured in WriteSingleFile, Fatal = {m_FatalExceptionOrCanceled}, Message: {ex.Message}");
                returnValue = new FileProcessFailure(targetPath, totalWrite, ex.Message, ex);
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
    }
}
