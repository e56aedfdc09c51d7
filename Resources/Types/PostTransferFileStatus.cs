namespace Resources.Types
{
    /// <summary>
    /// How a copied file stands on its destination once the transfer ends.
    /// </summary>
    public enum PostTransferFileStatus
    {
        OK,
        MISSING,
        MODIFIED,
        REJECTED
    }
}
