namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants
{
    /// <summary>
    /// What the storage browser lets the user pick. Directory, the name the nodes use to show a
    /// bucket, only browses, like None.
    /// </summary>
    public enum ViewMode
    {
        None,
        Files,
        Folders,
        FilesAndFolders,
        FolderOnly,
        Directory = None
    }
}
