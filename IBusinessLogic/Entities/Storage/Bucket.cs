using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HedgeEnabled.JsonModel;
using BrateNix;
using IBusinessLogic.Entities.FileSystem;
using log4net;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using FenleNex.Win.SharedDependencies.S3Controller.Indexing;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.Indexing;
using Utilities;
using Utilities.Hardware;
using Utilities.StringExtensions;

namespace IBusinessLogic.Entities.Storage
{
    /// <summary>
    /// An object-storage bucket exposed as a storage target. Folders are not real objects here: a
    /// path counts as a file when it has an extension and as a folder otherwise, with no request to
    /// the bucket.
    /// </summary>
    public class Bucket : IStorage
    {
        private string m_Url;
        private string m_AccessKey;
        private string m_SecretKey;
        private IS3Client _indexS3Client;
        private string m_OptionalPath;
        private string m_VolumeName;
        private long m_BytesAvailable;
        private long m_TotalBytesOfData;
        private StorageProcessingState m_ProcessingState;
        private bool m_IsNew;
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The NotifyPropertyChanged method will set of the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The propertyname that has changed.</param>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A new root is built on every access, so it always uses the current OptionalPath.
        /// </summary>
        public IIndexRoot IndexRoot => new S3Root(_indexS3Client, OptionalPath);
        public string Identifier { get; }
        public string Name { get; private set; }
        public string RootPath { get; private set; }
        public long ReservedNumberOfBytes { get; set; }
        public long TotalBytesSize { get; private set; }
        /// <summary>
        /// The constructor always supplies READ_WRITE information, so a bucket built here is
        /// writable.
        /// </summary>
        public bool WriteProtected => ExtendedInformation == null || ExtendedInformation.Access == AccessType.READ_ONLY;
        public StorageType StorageType => StorageType.S3;
        public S3ProviderType S3Provider { get; private set; }
        public HedgeEnabledModel HedgeEnabled { get; }
        public ExtendedStorageInformation ExtendedInformation { get; }
        public bool IsEjectable => false;
        /// <summary>
        /// A new provider is built on every access. It picks up the current endpoint, name and
        /// keys, plus the concurrency and part size settings as they are at that moment.
        /// </summary>
        public IStreamProvider StreamProvider => new S3StreamProvider(m_Url, Name, m_AccessKey, m_SecretKey,
            SettingProvider.Instance.GetSetting("CloudIntegration").GetValue<int>("Concurrency"),
            SettingProvider.Instance.GetSetting("CloudIntegration").GetValue<long>("PartSize"));
        public bool SupportsRalleLorFeatures => false;

        public string OptionalPath
        {
            get => m_OptionalPath;
            set
            {
                if (m_OptionalPath != value)
                {
                    m_OptionalPath = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string VolumeName
        {
            get => m_VolumeName;
            set
            {
                // The value is trimmed before comparing, so "Cam A " and "Cam A" count as equal
                // and raise no event. Null is not accepted here.
                if (m_VolumeName != value.Trim())
                {
                    m_VolumeName = value.Trim();
                    NotifyPropertyChanged();
                }
            }
        }

        public long BytesAvailable
        {
            get => m_BytesAvailable;
            set
            {
                if (m_BytesAvailable != value)
                {
                    m_BytesAvailable = value;
                    // The used size is derived from the total, e.g. a total of 1000 with 400
                    // available gives 600.
                    TotalBytesOfData = TotalBytesSize - BytesAvailable;
                    NotifyPropertyChanged();
                }
            }
        }

        public long TotalBytesOfData
        {
            get => m_TotalBytesOfData;
            private set
            {
                if (m_TotalBytesOfData != value)
                {
                    m_TotalBytesOfData = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public StorageProcessingState ProcessingState
        {
            get => m_ProcessingState;
            set
            {
                if (m_ProcessingState != value)
                {
                    m_ProcessingState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsNew
        {
            get => m_IsNew;
            set
            {
                if (m_IsNew != value)
                {
                    m_IsNew = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public Bucket(string id, S3ProviderType s3Provider, string endpoint, string bucket, string optionalPath, string label, string accessKey, string secretKey)
        {
            // Identifier must be set before GetExtendedInformation runs, because that information
            // captures it.
            Identifier = id;
            S3Provider = s3Provider;
            m_Url = endpoint;
            Name = bucket;
            OptionalPath = optionalPath;
            RootPath = string.Empty;
            VolumeName = label ?? bucket;
            m_AccessKey = accessKey;
            m_SecretKey = secretKey;
            ExtendedInformation = GetExtendedInformation();
            HedgeEnabled = new HedgeEnabledModel(bucket);
            // The index client is built from these arguments, and again by UpdateBucket.
            _indexS3Client = S3ClientProvider.GetS3Client(endpoint, bucket, accessKey, secretKey);

            TotalBytesSize = long.MaxValue;
            // The backing field is written directly, so no PropertyChanged is raised and
            // TotalBytesOfData is not recomputed.
            m_BytesAvailable = long.MaxValue; // Can't be empty at beginning for buckets, as it is the check to determine when bucket is actually accessible and indexing is done.
        }

        /// <summary>
        /// Only VolumeName and OptionalPath raise PropertyChanged here. The other fields change
        /// silently.
        /// </summary>
        public void UpdateBucket(string endpoint, string bucket, string optionalPath, string label, string accessKey, string secretKey)
        {
            m_Url = endpoint;
            Name = bucket;
            RootPath = string.Empty;
            VolumeName = label ?? bucket;
            OptionalPath = optionalPath;
            m_AccessKey = accessKey;
            m_SecretKey = secretKey;
            _indexS3Client = S3ClientProvider.GetS3Client(endpoint, bucket, accessKey, secretKey);
        }

        public string GetFullPath(string relativePath)
        {
            // Strips a leading bucket name, ignoring case, then leading backslashes. With Name
            // "media", "Media\day1\a.mov" gives "day1\a.mov", while "media2\a.mov" stays whole.
            if (relativePath.Equals(Name, StringComparison.InvariantCultureIgnoreCase) || relativePath.StartsWith(Name + "\\", StringComparison.InvariantCultureIgnoreCase))
            {
                return relativePath.Substring(Name.Length).TrimStart('\\');
            }
            
            return relativePath.TrimStart('\\');
        }

        public string GetRelativePathFromRoot(string path)
        {
            // Removes as many characters as OptionalPath has, without comparing them. With Name
            // "media" and OptionalPath "proj", "media\proj\a.mov" gives "proj\a.mov", then
            // "\a.mov", then "a.mov".
            return GetFullPath(path).Remove(0, OptionalPath?.Length ?? 0).TrimStart('\\');
        }

        private ExtendedStorageInformation GetExtendedInformation()
        {
            return new ExtendedStorageInformation(AccessType.READ_WRITE, "S3", "HTTPS", Identifier, "ObjectStorage");
        }

        public bool Eject(out string errorMessage)
        {
            errorMessage = string.Empty;
            return false;
        }

        public async Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource)
        {
            // Reports long.MaxValue without querying the bucket.
            return long.MaxValue;
        }

        #region File Browser functions

        /// <summary>
        /// Returns items in given directory. If the sortItems flag is true the returned values will be sorted, else they will not be sorted.
        /// </summary>
        /// <param name="directory">The directory which to get files and directories from.</param>
        /// <param name="files">The files out parameter.</param>
        /// <param name="directories">The directories out parameter.</param>
        /// <param name="invalidFiles">The invalid files out parameter.</param>
        /// <param name="invalidDirectories">The invalidDirectories out parameter.</param>
        /// <param name="errorMessage">The error message out parameter, filled in when fetching the items fails.</param>
        /// <param name="sortItems">Boolean to determine if the results returned with the out parameters, should be sorted or not.</param>
        /// <param name="searchPattern">The searchPattern to perform the search on, can be a file or folder.</param>
        /// <returns><para>True if <see cref="GetItemsFromDirectory"/> succeeds fetching the items from given directory.</para>
        /// <para>False if <see cref="GetItemsFromDirectory"/> fails fetching the items from given directory.</para></returns>
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            // The bucket name is trimmed from the front, because the client lists paths relative
            // to the bucket.
            return _indexS3Client.GetItemsFromDirectory(directory.TrimStartAny(StringComparison.InvariantCultureIgnoreCase, Name), out files, out directories, out invalidFiles,
                out invalidDirectories, out errorMessage, sortItems, searchPattern);
        }

        /// <summary>
        /// Returns information about the file in the given path.
        /// </summary>
        /// <param name="path">The path to get file information from.</param>
        /// <returns>FileInformation with the information about the file in the given path.</returns>
        public IFileInformation GetFileInformation(string path)
        {
            return _indexS3Client.GetFileInformation(path);
        }

        /// <summary>
        /// Returns information about the directory in the given path.
        /// </summary>
        /// <param name="path">The path to get directory information from.</param>
        /// <returns>A DirectoryInformation object with the information about the directory in the given path.</returns>
        public IDirectoryInformation GetDirectoryInformation(string path)
        {
            // No lookup is made. Every directory is reported as existing.
            return new DirectoryInformation(path) { Exists = true};
        }

        /// <summary>
        /// Returns attributes information about the item in the given path.
        /// </summary>
        /// <param name="path">The path to get attributes information from</param>
        /// <returns>Directory for items without extension, else the attributes of the file.</returns>
        public FileAttributes GetAttributes(string path)
        {
            // Extension-less paths return Directory without a request. Only paths with an
            // extension reach the client, whose result must not be null here.
            if (string.IsNullOrEmpty(Path.GetExtension(path)))
            {
                return  FileAttributes.Directory; // Treat all items without extension as folder. Should never happen for S3 buckets.
            }

            return GetFileInformation(path).Attributes;
        }

        /// <summary>
        /// Returns the directory name of a given path. If the path does not contain any directory names null will be returned.
        /// </summary>
        /// <param name="path">The path to get the directory name from.</param>
        /// <returns>The directory name as a string, if it exists. If no directory name exists null will be returned.</returns>
        public string GetDirectoryName(string path)
        {
            // Null or empty returns null. Otherwise Path.GetDirectoryName applies, which gives ""
            // for a bare "a.mov".
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Returns a boolean indicating if the directory exists. For buckets every directory is considered existing.
        /// </summary>
        /// <param name="path">The path to get information from.</param>
        /// <returns>Always true.</returns>
        public bool DirectoryExists(string path)
        {
            // S3 doesn't care about folders being created, as they are just paths in the bucket.
            return true;
        }

        /// <summary>
        /// Finds if file with the given name exists in the <see cref="S3Index"/> and returns <see cref="IFileInformation"/> 
        /// of the found file or null if one doesn't exist.
        /// </summary>
        /// <param name="fileName">Relative path (including filename) of the wanted file.</param>
        /// <param name="fileInformation">The found files <see cref="IFileInformation"/> or null if a file doesn't exist.</param>
        /// <returns>Boolean of true if a file with the given name exists or false if it doesn't.</returns>
        private bool FileExists(string fileName, out IFileInformation fileInformation)
        {
            // for AWS S3 calling GetFileInformation will always either return a IFileInformation or null, there is no exceptions thrown,
            // however there is a chance that IFileInformation.Exists will be false if the CompletePartsETags was empty or null while
            // not throwing any exception, so it's not safe to only check if (fileInfo.Exists).
            fileInformation = GetFileInformation(fileName);
            return fileInformation != null;
        }

        /// <summary>
        /// Finds if file with the given name exists in the S3 index. It handles the searched file as an exact match for
        /// file name and file size. It also handles any UploadException:s thrown if one exists. If one is found and the file can't be resumed a valid name
        /// will be generated for the file. If <see cref="renameWithoutOriginalFileName"/> is set to true an automatically generated name will be found for
        /// the file that doesn't exist, else it will not try to check for files meeting these requirements.
        /// </summary>
        /// <param name="fileInformation">The information about the file to search for.</param>
        /// <param name="renameWithoutOriginalFileName">Boolean indicating if a new filename should just be generated for the file.</param>
        /// <param name="fileName">Out parameter which is either the original name of the searched file if it was not found or a newly generated name.</param>
        /// <returns>True if an exact match was found, false if it was not found.</returns>
        public bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName)
        {
            // The first candidate is the given name. Each retry builds on the original name, not
            // the last candidate, so "day1\clip.mov" is followed by "day1\clip (2).mov", then
            // "day1\clip (3).mov".
            var fileToCheck = fileName;
            var counter = 2;
            var fileExists = false;

            // Check that the file doesn't exist, and that it isn't locked than
            while (!fileExists && FileExists(fileToCheck, out var fileInfo))
            {
                try
                {
                    // A match needs the same size and write times within 2 seconds. An object
                    // whose write time is DateTime.MinValue never matches, and
                    // renameWithoutOriginalFileName skips matching altogether.
                    if (!renameWithoutOriginalFileName && fileInfo.Size == fileInformation.Size &&
                        fileInfo.LastWriteTimeUtc != DateTime.MinValue &&
                        DatesEqualOnLowAccuracy(fileInfo.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc))
                    {
                        fileExists = true;
                    }
                    else
                    {
                        fileToCheck =
                            $"{Path.GetDirectoryName(fileName).TrimEnd('\\')}\\{Path.GetFileNameWithoutExtension(fileName)} ({counter++}){Path.GetExtension(fileName)}";
                    }
                }
                catch
                {
                    // Any failure while checking a candidate moves on to the next number instead
                    // of ending the search.
                    fileToCheck =
                        $"{Path.GetDirectoryName(fileName).TrimEnd('\\')}\\{Path.GetFileNameWithoutExtension(fileName)} ({counter++}){Path.GetExtension(fileName)}";
                }
            }

            fileName = fileToCheck;
            return fileExists;
        }

        /// <summary>
        /// Peform a query towards <see cref="S3Index"/> for the given paths checking if any of them are
        /// a part of the index.
        /// </summary>
        /// <param name="paths">An array of relative paths (including filename) of files to check in.</param>
        /// <returns>A boolean of false if all files doesn't exist in the <see cref="S3Index"/>, else true.</returns>
        public bool ContainsFiles(string[] paths)
        {
            // Classification is by extension alone, and nothing is read from the bucket. An empty
            // array gives false.
            return paths.Any(path =>
            {
                return IsFile(path);
            });
        }

        /// <summary>
        /// Peform a query towards <see cref="S3Index"/> for the given paths checking amount of files 
        /// matching any of the given paths.
        /// </summary>
        /// <param name="paths">An array of relative paths (including filename) of files to check in.</param>
        /// <param name="fileCount">The amount of files found in the given containers.</param>
        /// <returns>A boolean of false if none of the files exists in <see cref="S3Index"/>, else true.</returns>
        public bool ContainsFiles(string[] paths, out int fileCount)
        {
            // This counts paths with an extension, e.g. "a.mov", "b" and "c.wav" give 2.
            fileCount = paths.Count(path =>
            {
                return IsFile(path);
            });
            return fileCount > 0;
        }

        /// <summary>
        /// Peform a query towards <see cref="S3Index"/> for the given paths checking if any of the
        /// given paths are a part of the index.
        /// </summary>
        /// <param name="paths">An array of relative paths (including foldername) of folders to check in.</param>
        /// <returns>A boolean of false if all of the folders doesn't exist in the <see cref="S3Index"/>, else true.</returns>
        public bool ContainsFolders(string[] paths)
        {
            return paths.Any(path =>
            {
                return IsFolder(path);
            });
        }

        /// <summary>
        /// Peform a query towards <see cref="S3Index"/> for the given paths checking amount of folders 
        /// matching any of the given paths.
        /// </summary>
        /// <param name="paths">An array of relative paths (including foldername) of folders to check</param>
        /// <param name="folderCount">The amount of folders found in the given containers.</param>
        /// <returns>A boolean of false if none of the folders exists in <see cref="S3Index"/>, else true.</returns>
        public bool ContainsFolders(string[] paths, out int folderCount)
        {
            folderCount = paths.Count(path =>
            {
                return IsFolder(path);
            });
            return folderCount > 0;
        }

        /// <summary>
        /// Checks if the given path to an item is a file, and by that returns true or false.
        /// This implementation is very simple, as it'll consider any item without extension a folder. By that, checking the existance of the item, isn't required.
        /// </summary>
        /// <param name="path">A path to a file or a folder.</param>
        /// <returns>A boolean indicating if the path is a file or not.</returns>
        public bool IsFile(string path)
        {
            // Path.GetExtension returns an empty string for a path with no extension, so
            // "day1\cards" is a folder and "day1\clip.mov" is a file.
            return !String.IsNullOrEmpty(System.IO.Path.GetExtension(path));
        }

        /// <summary>
        /// Checks if the given path to an item is a folder, and by that returns true or false.
        /// This implementation is very simple, as it'll consider any item without extension a folder. By that, checking the existance of the item, isn't required.
        /// </summary>
        /// <param name="path">A path to a file or a folder.</param>
        /// <returns>A boolean indicating if the path is a folder or not.</returns>
        public bool IsFolder(string path)
        {
            return !IsFile(path);
        }

        /// <summary>
        /// Performs a query towards S3 index to see if the given path is the beginning of a file or folder.
        /// Returns a boolean indicating if either a file with this beginning exists or a folder.
        /// </summary>
        /// <param name="path">The path that needs to be checked for existance.</param>
        /// <returns>A boolean indicating if the file or folder exists.</returns>
        public bool FileOrFolderExists(string path)
        {
            // S3 doesn't care about folders existance, each item is handled as a file, therefore it is sufficient to check if the file exists, or S3Item doesn't match null.
            return IsFolder(path) || (GetFileInformation(path) != null);
        }

        /// <summary>
        /// Create a folder in case nothing like it exists with a certain name.
        /// </summary>
        /// <param name="path">The path to the folder that needs to be created.</param>
        /// <returns>A boolean indicating whether it was created or not.</returns>
        public bool CreateFolderIfNotExists(string path)
        {
            // Nothing is created. A folder exists implicitly as a key prefix once a file is
            // written under it.
            return true;
        }

        /// <summary>
        /// Gets the amount of items in the given path from <see cref="S3Index"/>.
        /// This implementation cannot handle aborted uploads, as these will not be overwritten in the bucket. This has to be changed in case of using functionality with aborted uploads
        /// a check needs to be in this function for the metadata or other part to tell the connection is aborted.
        /// </summary>
        /// <param name="path">The path that needs to be checked for amount.</param>
        /// <param name="searchPattern">The searchPattern to perform the search on, can be a file or folder.</param>
        /// <returns>An int indicating amount of items found in path.</returns>
        public int GetItemCountFromPath(string path, string searchPattern = null)
        {
            // Only files are counted; subdirectories are discarded. A failed listing returns 0,
            // the same as an empty folder.
            if (_indexS3Client.GetItemsFromDirectory(path, out var files, out _, out _, out _, out _, searchPattern: searchPattern))
            {
                return files?.Length ?? 0;
            }

            return 0;
        }

        /// <summary>
        /// Finds common path for all of the provided paths. If the array of paths contains only a single filepath the containing folder will be returned.
        /// </summary>
        /// <param name="paths">An array of paths to find common path from.</param>
        /// <returns>A string representing the common path from all of the provided paths.</returns>
        public string GetCommonPath(string[] paths)
        {
            // Null input returns null. An empty array is not accepted, because Min has no element
            // to work on.
            string commonPath = null;

            if (paths != null)
            {
                if (paths.Length == 1 && IsFile(paths[0]))
                {
                    // A single file gives its parent, e.g. "day1\clip.mov" gives "day1". A single
                    // folder path is returned unchanged by the branch below.
                    commonPath = Path.GetDirectoryName(paths[0]);
                }
                else
                {
                    // Both separators split segments, but the result is joined with the platform
                    // separator, so forward slashes come back as backslashes.
                    var arrays = paths.Select(path => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).ToList();
                    var shortestArrayLength = arrays.Min(a => a.Length);
                    var lastCommonPart = 0;

                    for (int i = 0; i < shortestArrayLength; i++)
                    {
                        var reference = arrays[0][i];
                        // Segments are compared ignoring case, while the result keeps the casing
                        // of the first path. "A\b\c.mov" and "a\B\d.mov" give "A\b".
                        if (arrays.Any(part => !string.Equals(part[i], reference, StringComparison.OrdinalIgnoreCase)))
                        {
                            break;
                        }
                        lastCommonPart = i + 1;
                    }

                    commonPath = String.Join(Path.DirectorySeparatorChar.ToString(), arrays[0].Take(lastCommonPart));
                }
            }
            return commonPath;
        }

        /// <summary>
        /// Copies a single file from a source to a destination.
        /// </summary>
        /// <param name="source">The full path to the source file to copy.</param>
        /// <param name="destination">The full path where the file should be copied into.</param>
        /// <returns>True if the file was copied successfully, else false.</returns>
        public bool CopyFile(string source, string destination)
        {
            // Task.Run moves the await off the caller's synchronization context, so blocking on
            // Result from the UI thread does not wait on a continuation queued to that same
            // thread. Upload errors reach the caller wrapped in an AggregateException.
            return Task.Run(async () => await _indexS3Client.UploadFile(source, destination, new FileInformation(source))).Result;
        }
        #endregion
        #region Helper functions
        /// <summary>
        /// Compares two dates with tick accuracy of 2 seconds. As datetimes readen from windows differ from metadata created dates.
        /// The given times converted to ticks is compared with a third number, which is the same as 2 seconds in ticks.
        /// If the absolute value of the two parameters minus each other is less than the third number.
        /// </summary>
        /// <param name="dateTime1">The first datetime.</param>
        /// <param name="dateTime2">The second datetime.</param>
        /// <returns>False if the datetimes are not equal on 7 positions in ticks, true if they are.</returns>
        private bool DatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            // One second is 10,000,000 ticks, so the limit is exactly 2 seconds. Two times exactly
            // 2 seconds apart do not count as equal.
            return Math.Abs(dateTime1.Ticks - dateTime2.Ticks) < TimeSpan.TicksPerSecond * 2;
        }
        #endregion
    }
}
