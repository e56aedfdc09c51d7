namespace Resources.Types
{
    /// <summary>
    /// Why a repair failed.
    /// </summary>
    public enum RepairFailureReason
    {
        SourceReadError,
        HashMismatch,
        WriteError
    }
}
