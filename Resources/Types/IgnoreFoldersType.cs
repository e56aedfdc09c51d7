namespace Resources.Types
{
    /// <summary>
    /// What the copy does with the source's folders: keep them, leave out empty ones, or put all files in one folder; stored as its number.
    /// </summary>
    public enum IgnoreFoldersType
    {
        Preserve,
        Ignore,
        Flatten
    }
}
