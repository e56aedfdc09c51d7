namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// S3 can never be a source, see InvalidReasonType.S3_AS_SOURCE.
    /// </summary>
    public enum StorageType
    {
        WINDRIVE,
        INTERNAL,
        EXTERNAL,
        NETWORK,
        S3
    }
}
