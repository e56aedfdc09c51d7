namespace Resources.Types
{
    /// <summary>
    /// How far the licence setup has come; stored as its number.
    /// </summary>
    public enum LicenseProgressState
    {
        None
    }
}
