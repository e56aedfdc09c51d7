using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Amazon.S3.Model;
using FenleNex.Win.SharedDependencies.S3Controller.FileSystemInfo;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

namespace FenleNex
{
    /// <summary>
    /// Converts between Windows paths ("a\b\c.mov") and S3 keys ("a/b/c.mov"), and between file
    /// information and an object's user metadata.
    /// </summary>
    public static class S3Extensions
    {
        private const string CreationTime = "creation-time-utc";
        private const string LastWriteTime = "last-write-time-utc";
        private const string LastAccessTime = "last-access-time-utc";
        private const string Attributes = "attributes";

        /// <summary>
        /// A key without a leading separator; a folder ends with "/", and the top level (null or
        /// empty) is "".
        /// </summary>
        public static string ParseToS3Path(this string path, bool isDirectory)
        {
            var key = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            return isDirectory && key.Length > 0 ? key + "/" : key;
        }

        public static string ParseToWindowsPath(this string key, bool isDirectory)
        {
            var path = (key ?? string.Empty).Replace('/', '\\');
            return isDirectory ? path.TrimEnd('\\') : path;
        }

        /// <summary>
        /// A regular expression for a Windows search pattern ("*" any text, "?" one character)
        /// that matches the last segment of a path.
        /// </summary>
        public static string ToRegex(this string searchPattern)
        {
            return @"(^|\\)" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }

        public static void AddFileInformation(this MetadataCollection metadata, IFileInformation fileInformation)
        {
            metadata[CreationTime] = fileInformation.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture);
            metadata[LastWriteTime] = fileInformation.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
            metadata[LastAccessTime] = fileInformation.LastAccessTimeUtc.ToString("o", CultureInfo.InvariantCulture);
            metadata[Attributes] = ((int)fileInformation.Attributes).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Times missing from the metadata stay DateTime.MinValue.
        /// </summary>
        public static IFileInformation ParseToIFileInformation(this MetadataCollection metadata, string path, long size)
        {
            return new S3FileInformation(path)
            {
                Size = size,
                Exists = true,
                CreationTimeUtc = ParseTime(metadata[CreationTime]),
                LastWriteTimeUtc = ParseTime(metadata[LastWriteTime]),
                LastAccessTimeUtc = ParseTime(metadata[LastAccessTime]),
                Attributes = int.TryParse(metadata[Attributes], out var attributes) ? (FileAttributes)attributes : FileAttributes.Normal
            };
        }

        private static DateTime ParseTime(string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : DateTime.MinValue;
        }
    }
}
