using System.IO;

namespace Utilities.FileSystem
{
    /// <summary>
    /// Opens the file streams that copies read from and write to.
    /// </summary>
    public static class StreamHelper
    {
        /// <summary>
        /// Read access that lets others read and write too. Write-protected hardware and
        /// verification reads are read-only either way here; the cache flag only matters where
        /// the system can bypass its cache.
        /// </summary>
        public static Stream GetInputStream(string fileName, bool writeProtectedHardware, bool verificationOverride, bool useAsyncIO, bool useCache, int bufferSize)
        {
            var options = FileOptions.SequentialScan | (useAsyncIO ? FileOptions.Asynchronous : FileOptions.None);
            return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize, options);
        }

        /// <summary>
        /// Without the cache every write goes through to the disk.
        /// </summary>
        public static Stream GetOutputStream(string fileName, bool overwrite, bool useCache, bool useAsyncIO, int bufferSize, bool randomAccess)
        {
            var options = (useCache ? FileOptions.None : FileOptions.WriteThrough)
                | (useAsyncIO ? FileOptions.Asynchronous : FileOptions.None)
                | (randomAccess ? FileOptions.RandomAccess : FileOptions.SequentialScan);
            return new FileStream(fileName, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize, options);
        }

        public static Stream GetGeneralFileStream(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            return new FileStream(fileName, fileMode, fileAccess);
        }
    }
}
