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
        S3,
        // Kinds of storage that other versions add; no storage here is of these kinds.
        LTFS,
        Tape,
        MHL,
        MHLv2,
        ARCHIVE_SERVER,
        NullTarget,
        // The names other files use for the same kinds.
        Bucket = S3,
        CLOUD = S3,
        Cloud = S3,
        Nas = NETWORK
    }
}
