using System.Security.AccessControl;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    /// <summary>
    /// Folder details.
    /// </summary>
    public interface IDirectoryInformation : IFileSystemInformation
    {
        /// <summary>
        /// Access rights; null when they could not be read.
        /// </summary>
        DirectorySecurity Security { get; }
    }
}
