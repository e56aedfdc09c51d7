namespace Resources.Types
{
    /// <summary>
    /// How new transfers wait for running ones; stored as its number. FirstIsPreffered is the old name that upgrades to AutoQueuing; PARALLEL_QUEUING and SERIAL_QUEUING are the names the transfer job reads for drive and file queuing.
    /// </summary>
    public enum QueuingType
    {
        AutoQueuing,
        TransferQueueing,
        DriveQueuing,
        FileQueuing,
        FirstIsPreffered,
        PARALLEL_QUEUING = DriveQueuing,
        SERIAL_QUEUING = FileQueuing
    }
}
