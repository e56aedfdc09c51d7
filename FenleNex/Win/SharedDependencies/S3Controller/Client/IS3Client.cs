/*
 * Declares the access contract for a single S3 bucket. CheckConnection sorts the outcome into one
 * ConnectionStatus. Folder listings come in two shapes: plain string arrays with an error message,
 * or index nodes for a browser tree. The remaining members look up file and folder information and
 * move data through a single upload call or upload and download stream objects.
 */
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FenleNex.Win.SharedDependencies.S3Controller.Transfer;

namespace FenleNex.Win.SharedDependencies.S3Controller.Client
{
    /// <summary>
    /// CheckConnection returns exactly one of these values and never throws.
    /// </summary>
    public enum ConnectionStatus
    {
        OK,
        TIMEOUT,
        BUCKET_DOES_NOT_EXIST,
        WRONG_ACCESSKEY,
        WRONG_SECRETKEY,
        NO_READ_PERMISSION,
        NO_WRITE_PERMISSION,
        /// <summary>
        /// Means neither read nor write was found, which is different from lacking just one of
        /// them.
        /// </summary>
        NO_READ_WRITE_PERMISSION,
        UNKNOWN_ERROR,
        /// <summary>
        /// AllGood has the same value as OK, so either name matches the same result.
        /// </summary>
        AllGood = OK
    }

    public interface IS3Client
    {
        string Bucket { get; }
        string AccessKey { get; }
        string SecretKey { get; }
        string Endpoint { get; }

        ConnectionStatus CheckConnection();

        /// <summary>
        /// Returns true on success; on false only errorMessage carries information.
        /// </summary>
        bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortDirectories = false, string searchPattern = null);

        /// <summary>
        /// Never throws; errors produce empty or partial lists.
        /// </summary>
        Tuple<IList<IIndexDirectory>, IList<IIndexFile>> GetS3DirectoryContent(IIndexDirectory directory);

        /// <summary>
        /// Async form of GetS3DirectoryContent, with the same pair: directories first, then files.
        /// </summary>
        Task<Tuple<IList<IIndexDirectory>, IList<IIndexFile>>> GetS3DirectoryContentAsync(IIndexDirectory directory);

        IFileInformation GetFileInformation(string path);

        IDirectoryInformation GetDirectoryInformation(string path);

        Task<bool> UploadFile(string source, string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// multipartSize is in bytes, so the default is 5 * 1024 * 1024 = 5,242,880.
        /// </summary>
        S3UploadStream GetOutputStream(string keyName, IFileInformation fileInformation, CancellationToken cancellationToken = default(CancellationToken), int concurrency = 10, long multipartSize = 5 * 1024 * 1024L);

        S3DownloadStream GetInputStream(string keyName, CancellationToken cancellationToken = default(CancellationToken));
    }
}
