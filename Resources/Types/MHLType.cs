namespace Resources.Types
{
    /// <summary>
    /// The MHL written beside the copied files; stored as its number.
    /// </summary>
    public enum MHLType
    {
        NONE,
        ASC_MHL_V2,
        None = NONE
    }
}
