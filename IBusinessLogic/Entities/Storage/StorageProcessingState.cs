namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// Shows which phase of a job a storage is currently in.
    /// </summary>
    public enum StorageProcessingState
    {
        IDLE,
        TRANSFER,
        VERIFICATION,
        REPAIR,
        FINISHED,
        EJECTING,
        // The names the drive and the engine use for the same phases.
        NONE = IDLE,
        Idle = IDLE,
        Transferring = TRANSFER,
        Verifying = VERIFICATION,
        Repairing = REPAIR,
        Preparing = FINISHED,
        Ejected = EJECTING
    }
}
