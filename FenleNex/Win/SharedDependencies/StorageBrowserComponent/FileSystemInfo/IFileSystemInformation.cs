using System;
using System.IO;

namespace FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo
{
    /// <summary>
    /// Details shared by files and folders, on a drive or in a bucket.
    /// </summary>
    public interface IFileSystemInformation
    {
        /// <summary>
        /// The last path segment.
        /// </summary>
        string Name { get; }

        string FullPath { get; }

        /// <summary>
        /// True when Attributes has the Hidden flag.
        /// </summary>
        bool Hidden { get; }

        DateTime LastAccessTimeUtc { get; }

        DateTime CreationTimeUtc { get; }

        DateTime LastWriteTimeUtc { get; }

        FileAttributes Attributes { get; }
    }
}
