namespace Resources.Types
{
    /// <summary>
    /// How a checkpoint transfer copies: first to a checkpoint destination, then from it to the others; stored as its number.
    /// </summary>
    public enum CheckpointMode
    {
        NONE,
        CHECKPOINT
    }
}
