namespace Resources.Types
{
    /// <summary>
    /// Why a copy failed its verification; the engine repairs every reason but Structure.
    /// </summary>
    public enum VerificationFailureReason
    {
        Structure,
        Missing,
        Modified,
        HashMismatch,
        ReadError,
        Canceled
    }
}
