namespace Resources.Types
{
    /// <summary>
    /// An extra checksum kept beside the main one for older MHL readers; stored as its number.
    /// </summary>
    public enum LegacychecksumType
    {
        SHA512
    }
}
