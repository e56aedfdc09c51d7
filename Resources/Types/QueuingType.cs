namespace Resources.Types
{
    /// <summary>
    /// How new transfers wait for running ones; stored as its number. FirstIsPreffered is the old name that upgrades to AutoQueuing; PARALLEL_QUEUING and SERIAL_QUEUING are the names the transfer job reads for the modes that start all destinations of a source together.
    /// </summary>
    public enum QueuingType
    {
        AutoQueuing,
        TransferQueueing,
        DriveQueuing,
        FileQueuing,
        FirstIsPreffered,
        PARALLEL_QUEUING = AutoQueuing,
        SERIAL_QUEUING = DriveQueuing
    }
}
