/*
 * Builds the per-file and per-folder work items, working out for each file where it goes relative
 * to the destination and what it will be called. A file's target folder comes from the
 * sort-into-folders format or from its place under the root, and its new name from the rename
 * pattern. Both patterns are filled with the same variables: name, six-digit counter, extension
 * and creation-time parts in local time. Each item keeps a counter that threads can bump safely.
 */
#region

using System;
using BrateNix;
using Localization;
using IBusinessLogic.Entities.Process;
using LongPath;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

#endregion

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Holds one source file with its computed target path and new name; Hash and Modified are left
    /// for later stages to set.
    /// </summary>
    public class ProcessFile : IProcess
    {
        /// <summary>
        /// A public field so Interlocked can take it by reference; writing it directly skips that
        /// protection.
        /// </summary>
        public int ProcessCount = 0;

        /// <summary>
        /// fileCounter fills the counter variable, and flattenFolders only takes effect when
        /// sortIntoFolders is false.
        /// </summary>
        public ProcessFile(long index, string root, string file, string renamePattern, string sortIntoFoldersFormat,
                           long fileCounter, bool flattenFolders, bool sortIntoFolders,
                           Func<string, IFileInformation> getFileInformation)
        {
            Modified = false;
            Index = index;
            // This has to run first because FileName and every date value below come from it; a
            // null return makes the Name read throw.
            FileInformation = getFileInformation(file);
            FileName = FileInformation.Name;

            if (sortIntoFolders)
            {
                // The leading backslash is trimmed so the one added when RelativePath is built is
                // not doubled, and the extension is put in without its dot; counter 42 becomes
                // "000042".
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .TrimStart('\\')
                                       .Replace(SettingProvider.Instance.VAR_FILENAME,
                                                Path.GetFileNameWithoutExtension(FileName))
                                       .Replace(SettingProvider.Instance.VAR_FILECOUNTER,
                                                fileCounter.ToString("D6"))
                                       .Replace(SettingProvider.Instance.VAR_FILE_EXTENSION,
                                                Path.GetExtension(FileName).TrimStart('.'));
                // Every date part comes from the creation time converted from UTC to local time,
                // not from the modified time.
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_YEAR4,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("yyyy"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_YEAR2,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("yy"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_MONTH,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("MM"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_DAY,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("dd"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_HOUR,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("HH"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_MINUTE,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("mm"));
                sortIntoFoldersFormat = sortIntoFoldersFormat
                                       .Replace(SettingProvider.Instance.VAR_FILE_SECOND,
                                                FileInformation.CreationTimeUtc.ToLocalTime().ToString("ss"));

                // With a format that fills to "2024\\05" for photo.jpg, RelativePath becomes
                // "\\2024\\05\\photo.jpg".
                RelativePath = "\\" + sortIntoFoldersFormat + "\\" + Path.GetFileName(file);
            }
            else
            {
                // Removing the trimmed root from the path gives root "C:\\src\\" with file
                // "C:\\src\\a\\b.txt" the path "\\a\\b.txt"; Replace removes every occurrence of
                // the root text, not only a leading one.
                RelativePath =
                    flattenFolders ? "\\" + Path.GetFileName(file) : file.Replace(root.TrimEnd('\\'), string.Empty);
            }

            // A pattern that places the extension itself does not get it appended again below.
            var patternHasExtension = renamePattern.Contains(SettingProvider.Instance.VAR_FILE_EXTENSION);
            // Here the extension keeps its dot; with the name variable, "_" and the counter
            // variable as pattern, photo.jpg with counter 7 becomes "photo_000007.jpg".
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILENAME, Path.GetFileNameWithoutExtension(FileName))
                           .Replace(SettingProvider.Instance.VAR_FILECOUNTER,
                                    fileCounter.ToString("D6"))
                           .Replace(SettingProvider.Instance.VAR_FILE_EXTENSION, Path.GetExtension(FileName));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_YEAR4,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("yyyy"));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_YEAR2,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("yy"));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_MONTH,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("MM"));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_DAY,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("dd"));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_HOUR,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("HH"));
            renamePattern = renamePattern
                           .Replace(SettingProvider.Instance.VAR_FILE_MINUTE,
                                    FileInformation.CreationTimeUtc.ToLocalTime().ToString("mm"));
            // The original extension is appended after the pattern unless the pattern holds the
            // extension variable.
            RenamedFileName = renamePattern
                                  .Replace(SettingProvider.Instance.VAR_FILE_SECOND,
                                           FileInformation.CreationTimeUtc.ToLocalTime().ToString("ss")) +
                              (patternHasExtension ? string.Empty : Path.GetExtension(FileName));

            // Only the file name at the end of the path is renamed; folder names are kept. A repair's
            // empty relative path stays empty.
            RenamedRelativePath = RelativePath.EndsWith(FileName) ? RelativePath.Remove(RelativePath.Length - FileName.Length) + RenamedFileName : RelativePath;
        }

        /// <summary>
        /// The setter is private and only the constructor assigns it.
        /// </summary>
        public IFileInformation FileInformation { get; private set; }
        public long Index { get; }
        public string FileName { get; }
        public string RelativePath { get; }
        public string RenamedFileName { get; }
        public string RenamedRelativePath { get; }
        /// <summary>
        /// Not computed here; later stages store the file's hash in it.
        /// </summary>
        public string Hash { get; set; }
        /// <summary>
        /// Set to false in the constructor and only changed by callers.
        /// </summary>
        public bool Modified { get; set; }

        /// <summary>
        /// Interlocked makes the increment atomic, so threads sharing this item do not lose counts.
        /// </summary>
        public void IncrementProcessCount()
        {
            System.Threading.Interlocked.Increment(ref ProcessCount);
        }
    }

    /// <summary>
    /// Holds one source folder and its path under the root, with its own thread-safe counter.
    /// </summary>
    public class ProcessFolder : IProcess
    {
        public ProcessFolder(long index, string root, string folder, Func<string, IDirectoryInformation> getDirectoryInformation)
        {
            Index = index;
            DirectoryInformation = getDirectoryInformation(folder);
            // Both sides drop a trailing backslash, so root "C:\\src\\" with folder "C:\\src\\a\\"
            // gives "\\a", and the root itself gives an empty string.
            RelativePath = folder.TrimEnd('\\').Replace(root.TrimEnd('\\'), string.Empty);
        }

        public IDirectoryInformation DirectoryInformation { get; private set; }
        public string RelativePath { get; }
        public long Index { get; }
        public int ProcessCount = 0;

        public void IncrementProcessCount()
        {
            System.Threading.Interlocked.Increment(ref ProcessCount);
        }
    }
}
