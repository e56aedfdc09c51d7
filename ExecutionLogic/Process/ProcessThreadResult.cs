/*
 * Per-thread outcome records for folder, file and hash work, all typed as IThreadProcessResult.
 * Each kind has a success and a failure subclass: successes may flag that the item was skipped,
 * and failures add a message and the exception caught.
 */
#region

using IBusinessLogic.Entities.Process;
using System;

#endregion

namespace ExecutionLogic.Process
{
    public class FolderProcessResult : IThreadProcessResult
    {
        public string Target;
    }

    public class FileProcessResult : IThreadProcessResult
    {
        public string Target;
        public long BytesProcessed;
    }

    public class FolderProcessSucces : FolderProcessResult
    {
        /// <summary>
        /// No constructor sets it, so it is false unless a caller assigns it.
        /// </summary>
        public bool Skipped;
    }

    public class FolderProcessFailure : FolderProcessResult
    {
        public string Message;
        public Exception Exception;
    }

    public class FileProcessSucces : FileProcessResult
    {
        public bool Skipped;

        /// <summary>
        /// skipped defaults to false, so a success built without it counts as work actually done.
        /// </summary>
        public FileProcessSucces(string target, long bytesProcessed, bool skipped = false)
        {
            Target = target;
            BytesProcessed = bytesProcessed;
            Skipped = skipped;
        }
    }

    public class FileProcessFailure : FileProcessResult
    {
        public string Message;
        public Exception Exception;

        /// <summary>
        /// bytesProcessed is stored as given, so a failure can still report the bytes reached;
        /// message defaults to empty and exception to null.
        /// </summary>
        public FileProcessFailure(string target, long bytesProcessed, string message = "", Exception exception = null)
        {
            Target = target;
            BytesProcessed = bytesProcessed;
            Message = message;
            Exception = exception;
        }
    }

    public class HashProcessSucces : HashProcessResult
    {
    }

    public class HashProcessFailure : HashProcessResult
    {
        public string Message;
        public Exception Exception;

        /// <summary>
        /// A hash failure starts with an empty Hash rather than null, so reading it needs no null
        /// check.
        /// </summary>
        public HashProcessFailure()
        {
            Hash = string.Empty;
        }
    }

    /// <summary>
    /// Base for both hash outcomes; a success leaves Hash null until a caller fills it.
    /// </summary>
    public class HashProcessResult : IThreadProcessResult
    {
        public string Hash;
    }
}
