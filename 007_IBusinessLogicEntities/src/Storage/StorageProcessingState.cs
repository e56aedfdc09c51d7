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
        EJECTING
    }
}
