/*
 * Acts as the hashing consumer of a reader/hasher pair. For each process the manager publishes, it
 * takes the blocks a reader places in the shared overlap buffer, feeds them to a hash algorithm
 * and stores a success or failure result in its slot of the shared results array. Two monitors
 * coordinate the threads. On the process synchronization object, ProcessIndex announces a new
 * process and the consumer count tells the manager this hasher is done. On the block
 * synchronization object, BlockIndex announces each new block and the counters tell the reader
 * when the buffer may be refilled or that this consumer failed. Execute drives HashSingleFile once
 * per process, and HashSingleFile calls CopyAndHashBlock once per block until the last block or a
 * producer failure.
 */
using IBusinessLogic.Entities.Process;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExecutionLogic.Process;
using log4net;
using Resources.Types;
using System.Security.Cryptography;

namespace ExecutionLogic.Logic
{
    public class HashProcessor : IThreadProcessor
    {
        private ThreadProcessSynchronization m_ProcessSynchronization;
        private ThreadBlockSynchronization m_BlockSynchronization;
        private HashTypeEnum m_HashType;
        /// <summary>
        /// Set on cancellation or when the reader reports a fatal failure; once true, Execute takes
        /// no further processes.
        /// </summary>
        private bool m_FatalExceptionOrCanceled;
        /// <summary>
        /// Private copy of the current block, so the overlap buffer can go back to the reader while
        /// hashing runs outside the lock.
        /// </summary>
        private byte[] m_HashBuffer;
        private bool m_SkipHashingOnExistingHash;
        private bool m_LegacyChecksum;
        private bool m_UseDynamicBuffer;

        public string Name { get; private set; }
        public int ResultIndex { get; private set; }

        protected static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CancellationToken m_CancelToken;

        /// <summary>
        /// Hashes the blocks of blockSynchronization into slot resultIndex. skipHashingOnExistingHash
        /// leaves out files with a known, unmodified hash, which their reader does not read again.
        /// </summary>
        public HashProcessor(int resultIndex, string name, ref ThreadProcessSynchronization processSynchronization, ref ThreadBlockSynchronization blockSynchronization, CancellationToken cancelToken, HashTypeEnum hashType, bool useDynamicBuffer, bool skipHashingOnExistingHash)
        {
            ResultIndex = resultIndex;
            Name = name;
            m_ProcessSynchronization = processSynchronization;
            m_BlockSynchronization = blockSynchronization;
            m_CancelToken = cancelToken;
            m_HashType = hashType;
            m_UseDynamicBuffer = useDynamicBuffer;
            m_SkipHashingOnExistingHash = skipHashingOnExistingHash;
            // A known hash is of the copy's hash type, so only a hasher of that type compares with it.
            m_LegacyChecksum = hashType != IOLogic.GetCurrentIOParameters().HashType;
            // Sized from the overlap buffer at construction. With dynamic buffers, HashSingleFile
            // reallocates it per file because the block state may be reset to another size.
            m_HashBuffer = new byte[blockSynchronization.OverlapBuffer.Length];
        }

        public void Execute()
        {
            // Counts the processes this thread has taken. ProcessIndex rises by one per published
            // process, so a difference means a new process is waiting. Example: after the first
            // publish ProcessIndex is 1 while this is 0, so the wait ends and this becomes 1.
            int localProcessIndex = 0;
            while (!m_ProcessSynchronization.FinishedProcessing && !m_BlockSynchronization.FatalExceptionOnProducer && !m_FatalExceptionOrCanceled)
            {
                lock (m_ProcessSynchronization)
                {
                    while (m_ProcessSynchronization.ProcessIndex == localProcessIndex)
                    {
                        // Wait for Read ExecuteMethod to set new process.
                        Monitor.Wait(m_ProcessSynchronization);
                    }
                    localProcessIndex += 1;
                }
                // The manager ends the run by publishing a null process with FinishedProcessing
                // set. Then nothing is hashed, but the count below is still raised so the
                // manager's wait for all threads can end.
                if (!m_ProcessSynchronization.FinishedProcessing)
                {
                    if (m_ProcessSynchronization.Process is ProcessFile)
                    {
                        // A null result marks a skipped file: it already has a hash and is
                        // unmodified, so no blocks are consumed for it here.
                        if (m_SkipHashingOnExistingHash && !String.IsNullOrEmpty((m_ProcessSynchronization.Process as ProcessFile).Hash) && !(m_ProcessSynchronization.Process as ProcessFile).Modified)
                        {
                            m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = null;
                        }
                        else
                        {
                            m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = HashSingleFile();
                        }
                    }
                    else if (m_ProcessSynchronization.Process is ProcessVerify || m_ProcessSynchronization.Process is ProcessRepair)
                    {
                        m_ProcessSynchronization.ThreadProcessResults[ResultIndex] = HashSingleFile();
                    }
                }
                lock (m_ProcessSynchronization)
                {
                    // Raising the consumer count and pulsing lets the manager collect the results;
                    // this runs on every loop pass, including skipped and failed files.
                    m_ProcessSynchronization.ProcessedByConsumerCount += 1;
                    Monitor.PulseAll(m_ProcessSynchronization);
                }
            }
        }

        /// <summary>
        /// Hashes one file block by block and turns the digest into a result. For a ProcessFile a
        /// stored hash is checked; for a ProcessVerify the expected hash decides. On a producer
        /// failure or an exception it updates the block counters so the reader is not left waiting.
        /// On cancellation or a fatal reader error it raises the fatal counters on both monitors.
        /// </summary>
        private IThreadProcessResult HashSingleFile()
        {
            IThreadProcessResult hashProcessResult = null;
            long blockIndex = 0;
            bool lastBlock = false;
            try
            {
                if (m_UseDynamicBuffer)
                {
                    m_HashBuffer = new byte[m_BlockSynchronization.OverlapBuffer.Length];
                }
                using (HashAlgorithm haRead = IOLogic.GetHashAlgoritm(m_HashType))
                {
                    // ProducerFailed is checked between blocks because the reader sets it,
                    // together with zero bytes, when it aborts a file.
                    while (!lastBlock && !m_BlockSynchronization.ProducerFailed)
                    {
                        lastBlock = CopyAndHashBlock(haRead, ref blockIndex);
                    }
                    if (!m_BlockSynchronization.ProducerFailed)
                    {
                        string hash = IOLogic.DigestHash(haRead, m_HashType);
                        var processFile = m_ProcessSynchronization.Process as ProcessFile;

                        if (processFile != null)
                        {
                            //Legacy support of checksum compare in copy hashed or verification.
                            if (!m_LegacyChecksum && !String.IsNullOrWhiteSpace(processFile.Hash) && !hash.Equals(processFile.Hash, StringComparison.InvariantCultureIgnoreCase) && !processFile.Modified)
                            {
                                // Failure needs all four conditions: same hash type as the stored
                                // hash, a non-blank stored hash, a different digest ignoring case,
                                // and an unmodified file. Any other case is reported as success
                                // with the new digest.
                                hashProcessResult = new HashProcessFailure() { Hash = hash, Message = $"Checkpoint hash: {processFile.Hash}, Source hash: {hash}" };
                            }
                            else
                            {
                                hashProcessResult = new HashProcessSucces() { Hash = hash };
                            }
                        }
                        else
                        {
                            // The comparison ignores case, so an upper-case expected hash still
                            // matches a lower-case digest.
                            if (m_ProcessSynchronization.Process is ProcessVerify && hash.Equals((m_ProcessSynchronization.Process as ProcessVerify).ExpectedHash, StringComparison.InvariantCultureIgnoreCase))
                            {
                                hashProcessResult = new HashProcessSucces() { Hash = hash };
                            }
                            else
                            {
                                hashProcessResult = new HashProcessFailure() { Hash = hash, Message = $"expected hash: {(m_ProcessSynchronization.Process as ProcessVerify).ExpectedHash}, actual hash: {hash}" };
                            }
                        }
                    }
                    else
                    {
                        lock (m_BlockSynchronization)
                        {
                            // A fatal reader failure ends this hasher. A non-fatal one only ends
                            // this file, so the block is counted as consumed and waiters are
                            // woken.
                            if (m_BlockSynchronization.FatalExceptionOnProducer)
                            {
                                m_FatalExceptionOrCanceled = true;
                            }
                            else
                            {
                                m_BlockSynchronization.ProcessedByConsumerCount += 1;
                                Monitor.PulseAll(m_BlockSynchronization);
                            }
                        }
                        hashProcessResult = new HashProcessFailure() { Message = "error on producer" };
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation comes from ThrowIfCancellationRequested in CopyAndHashBlock and is
                // always treated as fatal.
                m_FatalExceptionOrCanceled = true;
                hashProcessResult = new HashProcessFailure() { Exception = oce, Message = oce.Message };
            }
            catch (Exception e)
            {
                Monitor.Enter(m_BlockSynchronization);
                // Any other exception ends only this file; the non-critical consumer error counter
                // tells threads waiting on the block monitor that this consumer dropped out.
                m_BlockSynchronization.ExceptionOnNonCriticalConsumerCount += 1;
                Monitor.PulseAll(m_BlockSynchronization);
                Monitor.Exit(m_BlockSynchronization);
                m_Logger.Debug($"Exception occured in HashSingleFile, Message: {e.Message}");
                hashProcessResult = new HashProcessFailure() { Exception = e, Message = e.Message };
            }

            // Reached after either catch or the producer-failure branch. Raising the fatal
            // counters on both monitors tells the reader and the manager that this consumer will
            // not continue.
            if (m_FatalExceptionOrCanceled)
            {
                Monitor.Enter(m_BlockSynchronization);
                m_BlockSynchronization.FatalExceptionOnNonCriticalConsumerCount += 1;
                Monitor.PulseAll(m_BlockSynchronization);
                Monitor.Exit(m_BlockSynchronization);

                Monitor.Enter(m_ProcessSynchronization);
                m_ProcessSynchronization.FatalExceptionOnConsumerCount += 1;
                Monitor.PulseAll(m_ProcessSynchronization);
                Monitor.Exit(m_ProcessSynchronization);
            }
            return hashProcessResult;
        }
        /// <summary>
        /// Takes one block from the overlap buffer and hashes it, returning whether it was the
        /// file's last block. blockIndex is this thread's count of blocks taken in the current
        /// file.
        /// </summary>
        private bool CopyAndHashBlock(HashAlgorithm haRead, ref long blockIndex)
        {
            int currentReadBufferBytes;
            bool lastBlock = false;
            Monitor.Enter(m_BlockSynchronization);
            try
            {
                // BlockIndex zero means no block of this file is published yet, and equality means
                // the current block was already taken. The wait also ends on producer failure or
                // cancellation, but cancellation is only noticed when some thread pulses the
                // monitor. Example: after the first block BlockIndex is 1 and blockIndex is 0, so
                // the block is taken and blockIndex becomes 1.
                while ((m_BlockSynchronization.BlockIndex == 0 || blockIndex == m_BlockSynchronization.BlockIndex) && !m_BlockSynchronization.ProducerFailed && !m_CancelToken.IsCancellationRequested)
                {
                    // Wait for Read ExecuteMethod to write buffer from disk.
                    Monitor.Wait(m_BlockSynchronization);
                }
                m_CancelToken.ThrowIfCancellationRequested();
                currentReadBufferBytes = m_BlockSynchronization.BytesInOverlapBuffer;
                // After a producer failure BytesInOverlapBuffer is zero, so nothing is copied.
                Buffer.BlockCopy(m_BlockSynchronization.OverlapBuffer, 0, m_HashBuffer, 0, currentReadBufferBytes);
                if (!m_BlockSynchronization.ProducerFailed)
                {
                    // The reader waits on this count before overwriting the buffer; on a failure
                    // it is left to HashSingleFile.
                    m_BlockSynchronization.ProcessedByConsumerCount += 1;
                }
                lastBlock = m_BlockSynchronization.LastBlock;
                Monitor.PulseAll(m_BlockSynchronization);
                blockIndex += 1;
            }
            catch
            {
                throw;
            }
            finally
            {
                Monitor.Exit(m_BlockSynchronization);
            }
            //hash read buffer now, when others may go on, buffer is multi use
            IOLogic.CalculateHash(haRead, m_HashBuffer, currentReadBufferBytes, false);
            // After the last block's bytes, a second call with zero bytes and the flag true closes
            // the hash, so DigestHash in HashSingleFile can read the result.
            if (lastBlock)
            {
                IOLogic.CalculateHash(haRead, m_HashBuffer, 0, true);
            }
            return lastBlock;
        }
    }
}
