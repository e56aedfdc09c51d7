using Resources.Types;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// How files are read, written and hashed in one run. A buffer size of 0 means every file gets
    /// the buffer size its size calls for.
    /// </summary>
    public class FileIOParameters
    {
        public FileIOParameters()
        {
        }

        /// <summary>
        /// Copies every value, so a destination can change its own copy.
        /// </summary>
        public FileIOParameters(FileIOParameters fileIOParameters)
        {
            BufferSize = fileIOParameters.BufferSize;
            HashType = fileIOParameters.HashType;
            UseReadHashing = fileIOParameters.UseReadHashing;
            UseWriteHashing = fileIOParameters.UseWriteHashing;
            UseAsyncIORead = fileIOParameters.UseAsyncIORead;
            UseReadCache = fileIOParameters.UseReadCache;
            UseWriteCache = fileIOParameters.UseWriteCache;
            WriteFileAttributes = fileIOParameters.WriteFileAttributes;
        }

        public int BufferSize { get; set; }

        public bool UseDynamicBufferSize => BufferSize == 0;

        public HashTypeEnum HashType { get; set; }

        public bool UseReadHashing { get; set; }

        public bool UseWriteHashing { get; set; }

        public bool UseAsyncIORead { get; set; }

        public bool UseReadCache { get; set; }

        public bool UseWriteCache { get; set; }

        /// <summary>
        /// Written files get the times and attributes of their source.
        /// </summary>
        public bool WriteFileAttributes { get; set; }
    }
}
