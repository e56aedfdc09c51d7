namespace Resources.Types
{
    /// <summary>
    /// What a running transfer is doing: writing the copy or verifying it.
    /// </summary>
    public enum TransferProcessState
    {
        WRITING,
        VERIFYING
    }
}
