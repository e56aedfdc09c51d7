using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Publishes one process at a time to all processors of a run, under this object's monitor,
    /// and collects each processor's result in its slot of ThreadProcessResults.
    /// </summary>
    public class ThreadProcessSynchronization
    {
        /// <summary>
        /// Initialize must be called before the processors start.
        /// </summary>
        public ThreadProcessSynchronization()
        {
        }

        public ThreadProcessSynchronization(int resultCount, int consumersNeeded)
        {
            Initialize(resultCount, consumersNeeded);
        }

        /// <summary>
        /// consumersNeeded is the count of reports, besides the producer's, that make a process done.
        /// </summary>
        public void Initialize(int resultCount, int consumersNeeded)
        {
            ThreadProcessResults = new IThreadProcessResult[resultCount];
            ConsumersNeeded = consumersNeeded;
        }

        public IProcess Process { get; set; }

        /// <summary>
        /// Raised once for every published process.
        /// </summary>
        public int ProcessIndex { get; set; }

        public bool FinishedProcessing { get; set; }

        public IThreadProcessResult[] ThreadProcessResults { get; private set; }

        public int ConsumersNeeded { get; private set; }

        public bool ProcessedByProducer { get; set; }

        public int ProcessedByConsumerCount { get; set; }

        public bool ProducerFailed { get; set; }

        public bool FatalExceptionOnProducer { get; set; }

        /// <summary>
        /// Reports of processors that stopped for good; they count as done for every later process.
        /// </summary>
        public int FatalExceptionOnConsumerCount { get; set; }

        public bool ProcessedByAllThreads => ProcessedByProducer && ProcessedByConsumerCount >= ConsumersNeeded;

        public void ResetProcessedCount()
        {
            ProcessedByProducer = false;
            ProcessedByConsumerCount = FatalExceptionOnConsumerCount;
        }
    }
}
