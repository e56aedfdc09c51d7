namespace Resources.Types
{
    /// <summary>
    /// The checksum a workflow takes of every file; stored as its number.
    /// </summary>
    public enum HashTypeEnum
    {
        NONE,
        XXHASH
    }
}
