namespace Resources.Types
{
    /// <summary>
    /// Where a job stands. The engine's names are the primary ones; the transfer and transfer
    /// job use other names for the same states: a new or queued transfer waits (DEFAULT,
    /// QUEUED), a started one waits for its indexing (PENDING, RUNNING), indexes (INDEXING),
    /// copies (PROCESSING) and ends done (COMPLETED, VERIFIED), with warnings, failed or
    /// cancelled; one that had nothing to do (WAITING) ends cancelled, like a destination that
    /// already holds every file.
    /// </summary>
    public enum JobStatus
    {
        Waiting,
        WaitingForStart,
        WaitingForClip,
        Pauzed,
        Hashing,
        Executing,
        Verifying,
        Repairing,
        Done,
        COMPLETEDWITHWARNINGS,
        Failed,
        Cancelled,
        DEFAULT = Waiting,
        QUEUED = Waiting,
        PENDING = WaitingForStart,
        RUNNING = WaitingForStart,
        INDEXING = Hashing,
        PROCESSING = Executing,
        PAUZED = Pauzed,
        COMPLETED = Done,
        VERIFIED = Done,
        FAILED = Failed,
        CANCELED = Cancelled,
        WAITING = Cancelled
    }
}
