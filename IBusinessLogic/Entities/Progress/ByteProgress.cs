/*
 * Read-only snapshot of a transfer's progress: bytes processed, elapsed milliseconds, an index
 * that defaults to 0, and an optional file name.
 */
namespace IBusinessLogic.Entities.Progress
{
    public struct ByteProgress
    {
        /// <summary>
        /// ": this()" zeroes every backing field first, which the struct rules need before the
        /// auto-properties can be assigned.
        /// </summary>
        public ByteProgress(string fileName, long bytesProcessed, long elapsedMilliseconds, int index = 0)
            : this()
        {
            FileName = fileName;
            BytesProcessed = bytesProcessed;
            ElapsedMilliseconds = elapsedMilliseconds;
            Index = index;
        }
        /// <summary>
        /// With no file name given, FileName is set to string.Empty rather than null.
        /// </summary>
        public ByteProgress(long bytesProcessed, long elapsedMilliseconds, int index = 0)
            : this()
        {
            FileName = string.Empty;
            BytesProcessed = bytesProcessed;
            ElapsedMilliseconds = elapsedMilliseconds;
            Index = index;
        }
        public int Index { get; private set; }
        public string FileName { get; private set; }
        public long BytesProcessed { get; private set; }
        public long ElapsedMilliseconds { get; private set; }
    }
}
