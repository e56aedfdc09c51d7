/*
 * Represents one mounted Windows volume for the storage layer and acts as its own stream provider.
 * The constructor reads total and free space, classifies the volume as network, system, removable
 * or internal, and loads extended disk, Hedge and RalleLor data before deriving ejectability. The
 * BytesAvailable and ProcessingState setters keep TotalBytesOfData and IsEjectable current and
 * raise PropertyChanged for bound views. Most file and folder queries pass through to
 * FileFolderHelper on LongPath types. FileExists finds a target name that does not collide, and
 * Eject runs the eject or network disconnect and rolls the state back on failure.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using HedgeEnabled;
using HedgeEnabled.JsonModel;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.FileSystemInfo;
using log4net;
using LongPath;
using RalleLor;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using Utilities;
using Utilities.Collection;
using Utilities.FileSystem;
using Utilities.Hardware;
using Utilities.Volumes;
using FileInfo = LongPath.FileInfo;
using DirectoryInfo = LongPath.DirectoryInfo;
using Directory = LongPath.Directory;
using DriveInfo = System.IO.DriveInfo;
using Path = LongPath.Path;
using File = LongPath.File;
using StorageType = IBusinessLogic.Entities.Storage.StorageType;

namespace IBusinessLogic.Entities.Storage
{
    public class Drive : IStorage, IStreamProvider
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Measured once in the constructor and subtracted each time BytesAvailable changes, so a
        /// later change in the recycle bin is not reflected.
        /// </summary>
        private readonly long m_SizeOfRecycleBin;

        #region Private fields

        private string m_VolumeName;
        private long m_BytesAvailable;
        private long m_TotalBytesOfData;
        private StorageProcessingState m_ProcessingState;
        private bool m_IsNew;
        private bool m_IsEjectable;
        private bool m_SupportsRalleLorFeatures;

        #endregion

        #region Private methods

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Public Properties

        public long ReservedNumberOfBytes { get; set; }
        public string Identifier { get; }
        public string Name { get; private set; }
        public string RootPath { get; private set; }
        public long TotalBytesSize { get; private set; }
        public StorageType StorageType { get; private set; }
        public HedgeEnabledModel HedgeEnabled { get; private set; }
        /// <summary>
        /// Treated as write-protected when no extended information could be loaded, as well as when
        /// access is read-only.
        /// </summary>
        public bool WriteProtected => ExtendedInformation == null || ExtendedInformation.Access == AccessType.ReadOnly;
        public ExtendedStorageInformation ExtendedInformation { get; private set; }
        public IStreamProvider StreamProvider => this;

        public string VolumeName
        {
            get => m_VolumeName;
            // The value must not be null because it is trimmed before comparison; a new value that
            // differs only by surrounding whitespace raises no notification.
            set
            {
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
            // Only a real change recomputes TotalBytesOfData. For example, 1000 total, 400
            // available and 10 in the recycle bin give 590 used.
            set
            {
                if (m_BytesAvailable != value)
                {
                    m_BytesAvailable = value;
                    //BytesAvailable is also bound against the UI, it's not always correct and needs refreshing from time to time

                    TotalBytesOfData = TotalBytesSize - BytesAvailable - m_SizeOfRecycleBin;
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
            // IsEjectable is recomputed before notifying, so listeners to ProcessingState already
            // see the matching ejectable flag.
            set
            {
                if (m_ProcessingState != value)
                {
                    m_ProcessingState = value;
                    SetEjectableState();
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

        /// <summary>
        /// The setter is public, but SetEjectableState overwrites it whenever ProcessingState
        /// changes.
        /// </summary>
        public bool IsEjectable
        {
            get => m_IsEjectable;
            set
            {
                if (m_IsEjectable != value)
                {
                    m_IsEjectable = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SupportsRalleLorFeatures
        {
            get => m_SupportsRalleLorFeatures;
            set
            {
                if (m_SupportsRalleLorFeatures != value)
                {
                    m_SupportsRalleLorFeatures = value;
                    NotifyPropertyChanged();
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Works from the root of any path on the volume, so "D:\Media\clip.mov" builds the drive
        /// for "D:\".
        /// </summary>
        public Drive(string path, bool isNew = false, bool reloadExtendedInfo = true) : this(new DriveInfo(Path.GetPathRoot(path)), isNew, reloadExtendedInfo)
        {
        }

        /// <summary>
        /// Order matters here. RootPath must exist before the extended info, recycle bin, Hedge and
        /// RalleLor lookups. StorageType and ExtendedInformation must exist before
        /// SetEjectableState.
        /// </summary>
        public Drive(DriveInfo driveInfo, bool isNew, bool reloadExtendedInfo = true)
        {
            IsNew = isNew;
            Name = driveInfo.Name;
            // Name keeps the trailing backslash ("D:\") while RootPath and Identifier drop it
            // ("D:"); the path helpers and GetFullPath/GetRelativePathFromRoot depend on this
            // difference.
            Identifier = RootPath = Name.TrimEnd('\\');
            m_SizeOfRecycleBin = RecycleBinHelper.GetSizeOfRecycleBin(RootPath);
            TotalBytesSize = driveInfo.TotalSize;
            // Set after TotalBytesSize and the recycle bin size because its setter derives
            // TotalBytesOfData from both.
            BytesAvailable = driveInfo.TotalFreeSpace;

            // Sets StorageType and VolumeName, and needs RootPath and Name already assigned.
            DetermineStorageType(driveInfo);
            ExtendedInformation = HardDiskInformation.GetExtendedDriveInfo(RootPath, reloadExtendedInfo);

            SetEjectableState();

            HedgeEnabled = HedgeEnabledProvider.GetHedgeEnabledModel(RootPath);

            //when the RalleLor service is IDLE it doesn't know if it's supported or there even is a device connected, so refresh the devices
            if (reloadExtendedInfo && RalleLorProvider.Instance.ServiceState == ServiceState.IDLE)
            {
                // Running on the thread pool and waiting blocks the constructor until the device
                // list is refreshed, so the support check below sees current data.
                Task.Run(async () =>
                  {
                      await RalleLorProvider.Instance.GetDevicesAsync();
                  }).Wait();
            }

            SupportsRalleLorFeatures = RalleLorProvider.Instance.SupportsRalleLorFeatures(RootPath);
        }

        #endregion

        /// <summary>
        /// With no paths, a local drive returns TotalBytesOfData at once, while a network drive
        /// walks its whole root. Each file path adds its length, each existing folder is summed on
        /// the thread pool with the token from cancellationTokenSource, and paths that are neither
        /// add nothing.
        /// </summary>
        public async Task<long> IndexSize(string[] paths, CancellationTokenSource cancellationTokenSource)
        {
            long indexedSize = 0;

            if (paths == null)
            {
                if (StorageType == StorageType.NETWORK)
                {
                    paths = new string[] { Name };
                }
                else
                {
                    return TotalBytesOfData;
                }
            }

            foreach (string path in paths)
            {
                if (FileFolderHelper.IsFile(path))
                {
                    FileInfo fileInfo = new FileInfo(path);
                    indexedSize += fileInfo.Length;
                }
                else if (FileFolderHelper.IsFolder(path))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(path);
                    if (Directory.Exists(directoryInfo.FullName))
                    {
                        indexedSize += await Task.Run(() => FileFolderHelper.IndexFolderSize(path, 0, cancellationTokenSource.Token)).ConfigureAwait(false);
                    }
                }
            }

            return indexedSize;
        }

        /// <summary>
        /// Folders are listed only after files succeed; if files fail, the directory outputs are
        /// null and false is returned. Otherwise errorMessage and the result come from the
        /// directory listing.
        /// </summary>
        public bool GetItemsFromDirectory(string directory, out string[] files, out string[] directories, out string[] invalidFiles, out string[] invalidDirectories, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            if (FileFolderHelper.GetFilesFromDirectory(directory, out files, out invalidFiles, out errorMessage, sortItems, searchPattern))
            {
                return FileFolderHelper.GetDirectoriesFromDirectory(directory, out directories, out invalidDirectories, out errorMessage, sortItems, searchPattern);
            }

            directories = null;
            invalidDirectories = null;

            return false;
        }

        /// <summary>
        /// Paths containing a tilde go through FileFolderHelper.GetLongPathName first. If reading
        /// the access rules throws, the information is still built with null security.
        /// </summary>
        public IFileInformation GetFileInformation(string path)
        {
            FileInfo fileInfo;
            if (path.Contains("~"))
            {
                fileInfo = new FileInfo(FileFolderHelper.GetLongPathName(path));
            }
            else
            {
                fileInfo = new FileInfo(path);
            }

            FileSecurity security = null;
            try
            {
                security = fileInfo.GetAccessControl(AccessControlSections.Access);
            }
            catch
            {

            }
            return new FileInformation(fileInfo, security);
        }

        /// <summary>
        /// Builds a FileInfo for the directory path to get its full name, reads the directory
        /// access rules from that name, and uses null security if the read throws.
        /// </summary>
        public IDirectoryInformation GetDirectoryInformation(string path)
        {
            FileInfo fileInfo;
            if (path.Contains("~"))
            {
                fileInfo = new FileInfo(FileFolderHelper.GetLongPathName(path));
            }
            else
            {
                fileInfo = new FileInfo(path);
            }

            DirectorySecurity security = null;
            try
            {
                security = Directory.GetAccessControl(fileInfo.FullName);
            }
            catch
            {

            }
            return new DirectoryInformation(fileInfo, security);
        }

        public FileAttributes GetAttributes(string path)
        {
            return File.GetAttributes(path);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Starting from fileName, each existing candidate is compared to the incoming file by size
        /// and by write time within two seconds; a match ends the loop and returns true. Otherwise
        /// the next name is built from the original, such as "clip (2).mov" and then "clip
        /// (3).mov". An error while reading also moves on. On return, fileName holds the matching
        /// or first free candidate.
        /// </summary>
        public bool FileExists(IFileInformation fileInformation, bool renameWithoutOriginalFileName, ref string fileName)
        {
            string newFileName = fileName;

            int i = 2;
            bool isAlreadyFile = false;
            while (!isAlreadyFile && File.Exists(newFileName))
            {
                FileInfo existingFile = new FileInfo(newFileName);
                try
                {
                    // This check applies to every existing candidate, not just the first;
                    // renameWithoutOriginalFileName turns it off, so any existing file forces a
                    // new name.
                    if (!renameWithoutOriginalFileName && existingFile.Length == fileInformation.Size && DatesEqualOnLowAccuracy(existingFile.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc)) //Check original file name first if file already exists if it needs replacing.
                    {
                        isAlreadyFile = true;
                        continue;
                    }
                    newFileName = $@"{Path.GetDirectoryName(fileName).TrimEnd('\\')}\{Path.GetFileNameWithoutExtension(fileName)} ({i++}){Path.GetExtension(fileName)}";

                }
                catch
                {
                    newFileName = $@"{Path.GetDirectoryName(fileName).TrimEnd('\\')}\{Path.GetFileNameWithoutExtension(fileName)} ({i++}){Path.GetExtension(fileName)}";
                    continue;
                }
            }

            fileName = newFileName;

            return isAlreadyFile;
        }

        /// <summary>
        /// Compares absolute tick difference: 1.9 s apart counts as equal, while exactly 2.0 s does
        /// not.
        /// </summary>
        private bool DatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            //ticks are 100 nanosecond
            long ticks = Math.Abs(dateTime1.Ticks - dateTime2.Ticks);

            //2 seconds is a reasonable accuracy, NTFS timestamps are in 100 nanosecond.
            if (ticks < TimeSpan.TicksPerSecond * 2)
            {
                return true;
            }

            return false;
        }

        public bool ContainsFiles(string[] paths)
        {
            return FileFolderHelper.ContainsFiles(paths);
        }

        public bool ContainsFiles(string[] paths, out int fileCount)
        {
            return FileFolderHelper.ContainsFiles(paths, out fileCount);
        }

        public bool ContainsFolders(string[] paths)
        {
            return FileFolderHelper.ContainsFolders(paths);
        }

        public bool ContainsFolders(string[] paths, out int folderCount)
        {
            return FileFolderHelper.ContainsFolders(paths, out folderCount);
        }

        public bool IsFile(string path)
        {
            return FileFolderHelper.IsFile(path);
        }

        public bool IsFolder(string path)
        {
            return FileFolderHelper.IsFolder(path);
        }

        public bool FileOrFolderExists(string path)
        {
            return FileFolderHelper.FileOrFolderExists(path);
        }

        public bool CreateFolderIfNotExists(string path)
        {
            return FileFolderHelper.CreateFolderIfNotExists(path);
        }

        public int GetItemCountFromPath(string path, string searchPattern = null)
        {
            return FileFolderHelper.GetItemCountFromPath(path, searchPattern);
        }

        public string GetCommonPath(string[] paths)
        {
            return FileFolderHelper.GetCommonPath(paths);
        }

        /// <summary>
        /// Any exception is logged and turned into false, so callers see only success or failure.
        /// </summary>
        public bool CopyFile(string source, string destination)
        {
            try
            {
                new FileInfo(source).CopyTo(destination);
                return true;
            }
            catch (Exception e)
            {
                m_Logger.Error($"Exception occurred in CopyFile, Message: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Passes bufferSize, useCache and randomAccess to StreamHelper; fileInformation and
        /// cancellationToken are not used for local files.
        /// </summary>
        public Stream GetOutputStream(string fileName, IFileInformation fileInformation, int bufferSize, bool useCache, bool randomAccess, CancellationToken cancellationToken = default(CancellationToken))
        {
            return StreamHelper.GetOutputStream(fileName, true, useCache, false, bufferSize, randomAccess);
        }

        public Stream GetStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            return StreamHelper.GetGeneralFileStream(fileName, fileMode, fileAccess);
        }

        /// <summary>
        /// Name ends with a backslash, so "Media\clip.mov" becomes "D:\Media\clip.mov"; a rooted
        /// relativePath is returned by Path.Combine as is.
        /// </summary>
        public string GetFullPath(string relativePath)
        {
            return System.IO.Path.Combine(Name, relativePath);
        }

        /// <summary>
        /// Removes the root with a case-insensitive match, so "d:\Media\x" on "D:\" gives
        /// "Media\x"; paths on other roots are returned unchanged.
        /// </summary>
        public string GetRelativePathFromRoot(string path)
        {
            if (path.StartsWith(Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return path.Substring(Name.Length);
            }

            return path;
        }

        public void Sanitize()
        {
            RalleLorProvider.Instance.SanitizeDeviceAsync(RootPath);
        }

        /// <summary>
        /// If an eject is already running, this returns true without doing anything. State is set
        /// to EJECTING first so IsEjectable drops during the attempt. It stays EJECTING on success,
        /// and the previous state is restored on failure or exception, which is reported as a
        /// failure with its message. Network drives are disconnected rather than ejected.
        /// </summary>
        public bool Eject(out string errorMessage)
        {
            bool isSuccessful = true;
            errorMessage = string.Empty;

            if (ProcessingState != StorageProcessingState.EJECTING)
            {
                StorageProcessingState processingStateBackup = ProcessingState;

                try
                {
                    ProcessingState = StorageProcessingState.EJECTING;

                    if (StorageType == StorageType.NETWORK)
                    {
                        // For network drives, only an exception marks failure; the disconnect
                        // result is not checked.
                        NetworkPathHelper.DisconnectNetworkDrive(RootPath, true);
                    }
                    else
                    {
                        // If ExtendedInformation is null, this dereference throws and the catch
                        // reports the failure and restores the previous state.
                        isSuccessful = VolumeHelper.EjectDrive(RootPath, ExtendedInformation.FileSystem, out errorMessage);
                        if (!isSuccessful)
                        {
                            ProcessingState = processingStateBackup;
                        }
                    }
                }
                catch (Exception e)
                {
                    ProcessingState = processingStateBackup;
                    isSuccessful = false;
                    errorMessage = e.Message;
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a drive counts when it is external or network,
        /// or when its extended interface is USB. It is ejectable only in the NONE, FINISHED or
        /// VERIFICATION states, so EJECTING and other states clear the flag.
        /// </summary>
        private void SetEjectableState()
        {
            bool isEjectable = false;
            //Only internal drives can't be ejected
            //If it has an external interface it should be ejectable, otherwise it probably has an extended error
            if ((StorageType.In(StorageType.EXTERNAL, StorageType.NETWORK) || ExtendedInformation != null && ExtendedInformation.Interface == "USB"))
            {
                if (ProcessingState == StorageProcessingState.NONE || ProcessingState == StorageProcessingState.FINISHED || ProcessingState == StorageProcessingState.VERIFICATION)
                {
                    isEjectable = true;
                }
            }
            IsEjectable = isEjectable;
        }

        /// <summary>
        /// Network drives take their VolumeName from the last segment of the mapped path and return
        /// before the label and system checks. The system drive is tested before Removable, so it
        /// is always WINDRIVE; anything else that is not removable becomes INTERNAL.
        /// </summary>
        private void DetermineStorageType(DriveInfo driveInfo)
        {
            if (driveInfo.DriveType == DriveType.Network)
            {
                var networkPath = NetworkPathHelper.GetNetworkPath(RootPath);
                VolumeName = Path.GetFileName(networkPath);
                StorageType = StorageType.NETWORK;
                return;
            }

            if (string.IsNullOrEmpty(driveInfo.VolumeLabel))
            {
                VolumeName = "UNTITLED";
            }
            else
            {
                VolumeName = driveInfo.VolumeLabel;
            }

            // GetPathRoot returns a root such as "C:\" with its backslash, matching the form of
            // Name.
            if (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)).Equals(Name))
            {
                StorageType = StorageType.WINDRIVE;
            }
            else if (driveInfo.DriveType == DriveType.Removable)
            {
                StorageType = StorageType.EXTERNAL;
            }
            else
            {
                StorageType = StorageType.INTERNAL;
            }
        }
    }
}
