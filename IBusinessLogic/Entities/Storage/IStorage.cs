using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HedgeEnabled.JsonModel;
using IBusinessLogic.Entities.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using Utilities.Hardware;

namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// A volume, drive, network or S3 location. It adds capacity and eject handling to the file
    /// system calls.
    /// </summary>
    public interface IStorage : IFileSystem, INotifyPropertyChanged
    {
        string Identifier { get; }

        string Name { get; }

        string VolumeName { get; set; }

        string RootPath { get; }

        /// <summary>
        /// Bytes kept back from BytesAvailable when checking whether data fits.
        /// </summary>
        long ReservedNumberOfBytes { get; set; }

        long TotalBytesSize { get; }

        long BytesAvailable { get; set; }

        long TotalBytesOfData { get; }

        /// <summary>
        /// Write-protected storage makes a transfer start fail with BlockingType.WRITEPROTECTED.
        /// </summary>
        bool WriteProtected { get; }

        bool IsEjectable { get; }

        bool IsNew { get; set; }

        StorageType StorageType { get; }

        StorageProcessingState ProcessingState { get; set; }

        HedgeEnabledModel HedgeEnabled { get; }

        ExtendedStorageInformation ExtendedInformation { get; }

        IStreamProvider StreamProvider { get; }

        bool SupportsRalleLorFeatures { get; }

        /// <summary>
        /// Returns false when ejecting fails, with the reason in errorMessage.
        /// </summary>
        bool Eject(out string errorMessage);

        /// <summary>
        /// Indexes the size taken up by the files / directories at the path
        /// </summary>
        /// <param name="paths">Paths to files and directories to index</param>
        /// <param name="cancellationTokenSource">A cancellation token</param>
        /// <returns>Indexed size in bytes</returns>
        Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// Returns the full absolute path for the given relative path (paths relative to the storage's root directory).
        /// </summary>
        /// <param name="relativePath">Relative path to a file or folder.</param>
        string GetFullPath(string relativePath);

        /// <summary>
        /// Returns the path relative to the storage's root directory.
        /// </summary>
        string GetRelativePathFromRoot(string path);
    }

    /// <summary>
    /// Supplies the streams used to write and read the data.
    /// </summary>
    public interface IStreamProvider
    {
        /// <summary>
        /// The cancellation token defaults to CancellationToken.None.
        /// </summary>
        Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize,
            bool useCache, bool randomAccess, CancellationToken cancellationToken = new CancellationToken());

        Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess);
    }
}
