namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    /// <summary>
    /// File details.
    /// </summary>
    public interface IFileInformation : IFileSystemInformation
    {
        /// <summary>
        /// The extension with its dot, e.g. ".txt"; empty when the name has none.
        /// </summary>
        string Extension { get; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        long Size { get; }
    }
}
