namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// A transfer's state as Connect shows it. SUCCEEDED, FAILED, CANCELED,
    /// COMPLETED_WITH_WARNINGS and LIMITED are end states; the others are progress.
    /// </summary>
    public enum TransferStatus
    {
        PENDING,
        INDEXING,
        PROCESSING,
        PAUSED,
        SUCCEEDED,
        COMPLETED_WITH_WARNINGS,
        FAILED,
        CANCELED,
        LIMITED
    }
}
