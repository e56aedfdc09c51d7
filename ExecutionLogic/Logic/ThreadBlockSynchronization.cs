namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Hands blocks from one producer to its consumers through one shared buffer, under this
    /// object's monitor. Non-critical consumers hash the blocks; critical consumers write them, and
    /// without any of those the producer has no reason to go on.
    /// </summary>
    public class ThreadBlockSynchronization
    {
        public ThreadBlockSynchronization(int nonCriticalConsumersNeeded, int criticalConsumersNeeded, int bufferSize)
        {
            NonCriticalConsumersNeeded = nonCriticalConsumersNeeded;
            CriticalConsumersNeeded = criticalConsumersNeeded;
            OverlapBuffer = new byte[bufferSize];
        }

        public int NonCriticalConsumersNeeded { get; private set; }

        public int CriticalConsumersNeeded { get; private set; }

        public byte[] OverlapBuffer { get; private set; }

        public int BytesInOverlapBuffer { get; set; }

        /// <summary>
        /// Raised by the producer for every block; 0 means no block of the current file yet.
        /// </summary>
        public long BlockIndex { get; set; }

        public bool LastBlock { get; set; }

        public bool ProducerFailed { get; set; }

        public bool FatalExceptionOnProducer { get; set; }

        /// <summary>
        /// Consumers that took the current block.
        /// </summary>
        public int ProcessedByConsumerCount { get; set; }

        /// <summary>
        /// Consumers that take no more blocks of the current file.
        /// </summary>
        public int ExceptionOnNonCriticalConsumerCount { get; set; }

        public int ExceptionOnCriticalConsumerCount { get; set; }

        /// <summary>
        /// Consumers that stopped for good; these counts outlast ResetState.
        /// </summary>
        public int FatalExceptionOnNonCriticalConsumerCount { get; set; }

        public int FatalExceptionOnCriticalConsumerCount { get; set; }

        public bool HasCriticalConsumers => CriticalConsumersNeeded > 0;

        public bool CriticalConsumersActive => FatalExceptionOnCriticalConsumerCount < CriticalConsumersNeeded;

        public bool ConsumersActive => FatalExceptionOnNonCriticalConsumerCount + FatalExceptionOnCriticalConsumerCount < NonCriticalConsumersNeeded + CriticalConsumersNeeded;

        public bool ExceptionOnAllCriticalConsumers => ExceptionOnCriticalConsumerCount + FatalExceptionOnCriticalConsumerCount >= CriticalConsumersNeeded;

        /// <summary>
        /// True before the first block, and once every consumer took the current block or stopped
        /// taking blocks.
        /// </summary>
        public bool ProcessedByAllConsumers => BlockIndex == 0 ||
            ProcessedByConsumerCount + ExceptionOnNonCriticalConsumerCount + FatalExceptionOnNonCriticalConsumerCount + ExceptionOnCriticalConsumerCount + FatalExceptionOnCriticalConsumerCount >= NonCriticalConsumersNeeded + CriticalConsumersNeeded;

        /// <summary>
        /// Clears the producer's fatal mark when it publishes a block.
        /// </summary>
        public void ResetFatalExceptions()
        {
            FatalExceptionOnProducer = false;
        }

        /// <summary>
        /// Readies the buffer for the next file: its size is bufferSize, or fileBufferSize when
        /// bufferSize is 0, and no block, failure or non-fatal exception is left over.
        /// </summary>
        public void ResetState(int bufferSize, int fileBufferSize)
        {
            int size = bufferSize > 0 ? bufferSize : fileBufferSize;
            if (OverlapBuffer.Length != size)
            {
                OverlapBuffer = new byte[size];
            }

            BytesInOverlapBuffer = 0;
            BlockIndex = 0;
            LastBlock = false;
            ProducerFailed = false;
            FatalExceptionOnProducer = false;
            ProcessedByConsumerCount = 0;
            ExceptionOnNonCriticalConsumerCount = 0;
            ExceptionOnCriticalConsumerCount = 0;
        }
    }
}
