using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Utilities.FileSystem
{
    /// <summary>
    /// File and folder questions asked of the local file system.
    /// </summary>
    public static class FileFolderHelper
    {
        public static bool IsFile(this string path)
        {
            return File.Exists(path);
        }

        public static bool IsFolder(string path)
        {
            return Directory.Exists(path);
        }

        public static bool FileOrFolderExists(this string path)
        {
            return IsFile(path) || IsFolder(path);
        }

        /// <summary>
        /// True when the folder exists afterwards.
        /// </summary>
        public static bool CreateFolderIfNotExists(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The given size plus the size of every file below the folder; a cancelled walk returns
        /// what it has counted so far.
        /// </summary>
        public static long IndexFolderSize(string path, long size, CancellationToken cancellationToken)
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                size += new FileInfo(file).Length;
            }
            return size;
        }

        public static bool GetFilesFromDirectory(string directory, out string[] files, out string[] invalidFiles, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            return GetItems(() => Directory.GetFiles(directory, searchPattern ?? "*"), out files, out invalidFiles, out errorMessage, sortItems);
        }

        public static bool GetDirectoriesFromDirectory(string directory, out string[] directories, out string[] invalidDirectories, out string errorMessage, bool sortItems = false, string searchPattern = null)
        {
            return GetItems(() => Directory.GetDirectories(directory, searchPattern ?? "*"), out directories, out invalidDirectories, out errorMessage, sortItems);
        }

        /// <summary>
        /// Items whose name holds a character Windows does not allow are listed as invalid.
        /// </summary>
        private static bool GetItems(Func<string[]> list, out string[] items, out string[] invalidItems, out string errorMessage, bool sortItems)
        {
            try
            {
                var all = list();
                if (sortItems)
                {
                    Array.Sort(all, StringComparer.OrdinalIgnoreCase);
                }
                var forbidden = "<>:\"|?*".ToCharArray();
                items = all.Where(item => Path.GetFileName(item).IndexOfAny(forbidden) < 0).ToArray();
                invalidItems = all.Except(items).ToArray();
                errorMessage = string.Empty;
                return true;
            }
            catch (Exception e)
            {
                items = null;
                invalidItems = null;
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The full form of the path; there are no short (8.3) names to expand here.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            return Path.GetFullPath(path);
        }

        public static bool ContainsFiles(this string[] paths)
        {
            return ContainsFiles(paths, out _);
        }

        /// <summary>
        /// Counts the paths that are files.
        /// </summary>
        public static bool ContainsFiles(string[] paths, out int fileCount)
        {
            fileCount = paths.Count(IsFile);
            return fileCount > 0;
        }

        public static bool ContainsFolders(string[] paths)
        {
            return ContainsFolders(paths, out _);
        }

        /// <summary>
        /// Counts the paths that are folders.
        /// </summary>
        public static bool ContainsFolders(string[] paths, out int folderCount)
        {
            folderCount = paths.Count(IsFolder);
            return folderCount > 0;
        }

        /// <summary>
        /// The number of files and folders directly in the folder.
        /// </summary>
        public static int GetItemCountFromPath(string path, string searchPattern = null)
        {
            return Directory.EnumerateFileSystemEntries(path, searchPattern ?? "*").Count();
        }

        /// <summary>
        /// The deepest folder that holds all the paths, e.g. "E:\a" for "E:\a\b" and "E:\a\c\d".
        /// </summary>
        public static string GetCommonPath(this string[] paths)
        {
            var separators = new[] { '\\', '/' };
            var parts = paths.Select(path => path.Split(separators)).ToList();
            var common = parts.First().TakeWhile((part, i) => parts.All(p => p.Length > i && string.Equals(p[i], part, StringComparison.OrdinalIgnoreCase)));
            return string.Join(Path.DirectorySeparatorChar.ToString(), common);
        }

        /// <summary>
        /// Opens the folder, or the folder that holds the file, in the system's file browser.
        /// </summary>
        public static void ShowFileOrFolderInExplorer(string path)
        {
            Process.Start(new ProcessStartInfo(IsFolder(path) ? path : Path.GetDirectoryName(path)) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the file in the application the system has for it.
        /// </summary>
        public static void ShowFileInWindowsDefaultApplication(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// True when the path, named by its volume and its folders below the root (e.g.
        /// "CARD\DCIM\100"), is or lies under one of the ';'-separated patterns; '*' and '?' are
        /// wildcards and case is ignored.
        /// </summary>
        public static bool MatchesSearchPattern(string path, string rootPath, string volumeName, string searchPattern)
        {
            var relativePath = path.StartsWith(rootPath, StringComparison.InvariantCultureIgnoreCase) ? path.Substring(rootPath.Length) : path;
            var candidate = (volumeName + "\\" + relativePath.Replace('/', '\\').Trim('\\')).TrimEnd('\\');
            return searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pattern => pattern.Trim().Replace('/', '\\').Trim('\\'))
                .Any(pattern => Like(candidate, pattern) || Like(candidate, pattern + "\\*"));
        }

        /// <summary>
        /// Looks on the drive for a folder that one of the ';'-separated patterns names: its first
        /// part is the volume label, the rest the folders below the root (e.g. "UNTITLED\DCIM",
        /// or "A*_*" for the root of a volume so named); '*' and '?' are wildcards. Gives the
        /// first folder found.
        /// </summary>
        public static bool SearchPatternExistsOnDrive(string driveLetter, string volumeLabel, string searchPattern, out string path)
        {
            var root = driveLetter.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var pattern in searchPattern.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pattern.Trim().Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || !Like(volumeLabel, parts[0]))
                {
                    continue;
                }

                IEnumerable<string> folders = new[] { root };
                foreach (var part in parts.Skip(1))
                {
                    folders = folders.SelectMany(folder => Directory.GetDirectories(folder).Where(directory => Like(Path.GetFileName(directory), part))).ToList();
                }

                path = folders.FirstOrDefault();
                if (path != null)
                {
                    return true;
                }
            }

            path = null;
            return false;
        }

        private static bool Like(string text, string wildcardPattern)
        {
            return Regex.IsMatch(text ?? string.Empty, "^" + Regex.Escape(wildcardPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        }
    }
}
