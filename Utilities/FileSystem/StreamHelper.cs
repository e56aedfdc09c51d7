using System.IO;

namespace Utilities.FileSystem
{
    /// <summary>
    /// Opens the file streams that copies read from and write to.
    /// </summary>
    public static class StreamHelper
    {
        /// <summary>
        /// Read access; a blocking stream keeps others from writing the file meanwhile, otherwise
        /// they may. The read cache flag only matters where the system can bypass its cache.
        /// </summary>
        public static FileStream GetInputStream(string fileName, bool blockingStream, bool sequentialScan, bool useAsync, bool useReadCache, int bufferSize)
        {
            var options = (sequentialScan ? FileOptions.SequentialScan : FileOptions.None) | (useAsync ? FileOptions.Asynchronous : FileOptions.None);
            return new FileStream(fileName, FileMode.Open, FileAccess.Read, blockingStream ? FileShare.Read : FileShare.ReadWrite, bufferSize, options);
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
