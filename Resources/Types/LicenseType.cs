namespace Resources.Types
{
    /// <summary>
    /// The edition the licence unlocks.
    /// </summary>
    public enum LicenseType
    {
        Normal,
        Pro,
        Photo
    }
}
