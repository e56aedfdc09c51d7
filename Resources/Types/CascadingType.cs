namespace Resources.Types
{
    /// <summary>
    /// Whether destinations are written one after another; stored as its number.
    /// </summary>
    public enum CascadingType
    {
        None
    }
}
