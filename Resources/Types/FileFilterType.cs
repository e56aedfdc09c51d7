namespace Resources.Types
{
    /// <summary>
    /// Whether the extension list names the files to leave out or the only files to copy; Exclude and Include are the names the workflow uses.
    /// </summary>
    public enum FileFilterType
    {
        DoNotCopyTheseFiles,
        OnlyCopyTheseFiles,
        Exclude = DoNotCopyTheseFiles,
        Include = OnlyCopyTheseFiles
    }
}
