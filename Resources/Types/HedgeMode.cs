namespace Resources.Types
{
    /// <summary>
    /// How the program runs; the default mode is the normal desktop offload.
    /// </summary>
    public enum HedgeMode
    {
        Default
    }
}
