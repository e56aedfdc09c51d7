namespace Resources.Types
{
    /// <summary>
    /// How transfer progress is shown; stored as its number.
    /// </summary>
    public enum ProgressIndicationType
    {
        Percentage,
        TimeRemaining
    }
}
