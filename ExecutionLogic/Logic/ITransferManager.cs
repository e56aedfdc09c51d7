namespace ExecutionLogic.Logic
{
    /// <summary>
    /// Copies a transfer's process queue from its source to its destinations.
    /// </summary>
    public interface ITransferManager
    {
        event FatalExceptionOnProcessorEventHandler FatalExceptionOnProcessor;

        /// <summary>
        /// Blocks until every process has been handled.
        /// </summary>
        void Execute();

        /// <summary>
        /// Stops the destination at index; the others go on.
        /// </summary>
        void Cancel(int index);
    }
}
