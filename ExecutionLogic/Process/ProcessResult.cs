/*
 * Result records for copy, verification and repair work, with success types marked by
 * IProcessSucces and failure types marked by IProcessFailure that add a reason enum and a message.
 * Copy results derive Source from the given file or directory information's FullPath, so a null
 * information leaves Source null. ProcessInvalidFolder and ProcessInvalidFile are IProcess items,
 * not results, that pair an index and path with an error message.
 */
#region

using System;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Process;
using Resources.Types;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

#endregion

namespace ExecutionLogic.Process
{
    public abstract class ProcessResultBase
    {
        public string Source { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Shared by copy success and failure so both carry the file, destination and the byte count
    /// reached.
    /// </summary>
    public class CopyFileResultBase : ProcessResultBase
    {
        /// <summary>
        /// Starts as an empty instance rather than null, so callers can fill in hash values without
        /// creating one first.
        /// </summary>
        public HashValues HashValues = new HashValues();
        public long BytesProcessed;
        public string Destination;
        public IFileInformation FileInformation;
        public PostTransferFileStatus FileStatus;
        /// <summary>
        /// Not set by any constructor here; it stays null until a caller assigns it.
        /// </summary>
        public string[] LegacyChecksums;

        public CopyFileResultBase(IFileInformation fileInformation, string destination, long bytesProcessed)
        {
            FileInformation = fileInformation;
            // The null-conditional read means a null fileInformation gives a null Source instead
            // of throwing.
            Source = fileInformation?.FullPath;
            Destination = destination;
            BytesProcessed = bytesProcessed;
        }
    }

    public class CopyFileResultSucces : CopyFileResultBase, IProcessSucces
    {
        public CopyFileResultSucces(IFileInformation fileInformation, string destination, long bytesProcessed) : base(
            fileInformation, destination, bytesProcessed)
        {
        }
    }

    public class CopyDirectoryResultBase : ProcessResultBase
    {
        /// <summary>
        /// Private and read by nothing else here; it only serves to derive Source in the
        /// constructor.
        /// </summary>
        private IDirectoryInformation DirectoryInformation;

        public CopyDirectoryResultBase(IDirectoryInformation directoryInformation)
        {
            DirectoryInformation = directoryInformation;
            Source = directoryInformation?.FullPath;
        }
    }

    public class CopyDirectoryResultSucces : CopyDirectoryResultBase, IProcessSucces
    {
        public string Destination;

        public CopyDirectoryResultSucces(IDirectoryInformation directoryInformation, string destination) : base(
            directoryInformation)
        {
            Destination = destination;
        }
    }

    public class CopyDirectoryResultFailure : CopyDirectoryResultBase, IProcessFailure
    {
        public CopyDirectoryFailureReason Reason;
        public string Destination;
        public int ErrorNumber;

        /// <summary>
        /// Message defaults to an empty string and errorNumber to -1 when the caller has no code to
        /// report.
        /// </summary>
        public CopyDirectoryResultFailure(IDirectoryInformation directoryInformation, string destination,
            CopyDirectoryFailureReason reason,
            string message = "", int errorNumber = -1) : base(directoryInformation)
        {
            Source = directoryInformation?.FullPath;
            Destination = destination;
            Reason = reason;
            Message = message;
            ErrorNumber = errorNumber;
        }
    }

    public class CopyFileResultFailure : CopyFileResultBase, IProcessFailure
    {
        public CopyFileFailureReason Reason;
        public bool FailedOnSource;
        public int ErrorNumber;

        /// <summary>
        /// failedOnSource records which side of the copy failed; message and errorNumber default to
        /// empty and -1 as in the directory failure.
        /// </summary>
        public CopyFileResultFailure(IFileInformation fileInformation, string destination, long bytesProcessed,
                                     CopyFileFailureReason reason, bool failedOnSource, string message = "",
                                     int errorNumber = -1) :
            base(fileInformation, destination, bytesProcessed)
        {
            Reason = reason;
            FailedOnSource = failedOnSource;
            Message = message;
            ErrorNumber = errorNumber;
        }
    }

    /// <summary>
    /// Hash and BytesProcessed are plain fields that no constructor here sets, so they start as
    /// null and 0.
    /// </summary>
    public class VerificationResultBase : ProcessResultBase
    {
        public string Hash;
        public long BytesProcessed;
    }

    public class VerificationResultSucces : VerificationResultBase, IProcessSucces
    {
        public VerificationResultSucces(string message = "")
        {
            Message = message;
        }
    }

    public class VerificationResultFailure : VerificationResultBase, IProcessFailure
    {
        /// <summary>
        /// Settable after construction; the constructor leaves it null.
        /// </summary>
        public string Extension { get; set; }
        public VerificationFailureReason Reason;
        public VerificationResultFailure(VerificationFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }
    }

    /// <summary>
    /// Has no members of its own: the type together with IProcessSucces is what marks the repair as
    /// done.
    /// </summary>
    public class RepairResultSucces : ProcessResultBase, IProcessSucces
    {
    }

    public class RepairResultFailure : ProcessResultBase, IProcessFailure
    {
        public RepairFailureReason Reason;
        public RepairResultFailure(RepairFailureReason reason, string message = "")
        {
            Reason = reason;
            Message = message;
        }
    }

    /// <summary>
    /// Index is supplied by the caller and fixed at construction, while Path and ErrorMessage are
    /// public fields that can still be changed.
    /// </summary>
    public class ProcessInvalidFolder : IProcess
    {
        public string Path;
        public string ErrorMessage;

        public ProcessInvalidFolder(long index, string path, string errorMessage)
        {
            Index = index;
            Path = path;
            ErrorMessage = errorMessage;
        }

        public long Index { get; }
    }

    public class ProcessInvalidFile : IProcess
    {
        public string Path;
        public string ErrorMessage;

        public ProcessInvalidFile(long index, string path, string errorMessage)
        {
            Index = index;
            Path = path;
            ErrorMessage = errorMessage;
        }

        public long Index { get; }
    }
}
