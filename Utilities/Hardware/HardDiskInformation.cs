using System.Collections.Concurrent;
using System.IO;

namespace Utilities.Hardware
{
    public static class HardDiskInformation
    {
        private static readonly ConcurrentDictionary<string, ExtendedStorageInformation> m_Cache = new ConcurrentDictionary<string, ExtendedStorageInformation>();

        /// <summary>
        /// Read from the volume's drive information and kept; reload reads it again. A removable
        /// volume counts as connected through USB; a volume whose root is marked read-only, or
        /// that is not ready, is read-only.
        /// </summary>
        public static ExtendedStorageInformation GetExtendedDriveInfo(string rootPath, bool reload)
        {
            if (!reload && m_Cache.TryGetValue(rootPath, out var information))
            {
                return information;
            }

            var drive = new DriveInfo(rootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
            var readOnly = !drive.IsReady || (new DirectoryInfo(drive.RootDirectory.FullName).Attributes & FileAttributes.ReadOnly) != 0;
            information = new ExtendedStorageInformation(
                readOnly ? AccessType.READ_ONLY : AccessType.READ_WRITE,
                drive.DriveType == DriveType.Removable ? "USB" : drive.DriveType.ToString(),
                drive.DriveType.ToString(),
                drive.VolumeLabel,
                drive.IsReady ? drive.DriveFormat : string.Empty);
            return m_Cache[rootPath] = information;
        }
    }
}
