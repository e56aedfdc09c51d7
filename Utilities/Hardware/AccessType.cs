namespace Utilities.Hardware
{
    /// <summary>
    /// Whether a storage can be written; ReadOnly is the name the drive reads.
    /// </summary>
    public enum AccessType
    {
        READ_WRITE,
        READ_ONLY,
        ReadOnly = READ_ONLY
    }
}
