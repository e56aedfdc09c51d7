/*
 * Collects counters for one transfer. Callers report each file through ProcessingSuccess,
 * ProcessingSkipped or ProcessingFailure, and the counts change only through those methods because
 * their setters are private. EventLogsProvider reads every property when it reports
 * FileCopyCompleted.
 */
using System;
using System.Collections.Generic;

namespace EventLogging.Interfaces
{
    /// <summary>
    /// The figures of one transfer to one destination, counted while its results are logged and
    /// reported when it completes.
    /// </summary>
    public class FileCopyInformation
    {
        public FileCopyInformation()
        {
            Started = DateTime.Now;
            // The case-insensitive comparer counts ".MOV" and ".mov" under one key, kept in the
            // casing first seen: ".MOV" and then ".mov" gives {".MOV": 2}.
            FilesPerExtension = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Creation time until processing starts.
        /// </summary>
        public DateTime Started { get; set; }

        public string FinalState { get; set; }

        public double SecondsRemaining { get; set; }

        public int VerificationProgress { get; set; }

        public string DestinationPath { get; set; }

        public string[] SourcePaths { get; set; }

        public int FilesCopied { get; private set; }

        public long BytesCopied { get; private set; }

        /// <summary>
        /// Copied files by extension, e.g. ".mov" → 12.
        /// </summary>
        public Dictionary<string, int> FilesPerExtension { get; private set; }

        public int FilesSkipped { get; private set; }

        public long BytesSkipped { get; private set; }

        public int FilesFailed { get; private set; }

        public int FoldersFailed { get; private set; }

        public int FailuresOnSource { get; private set; }

        public int LastErrorNumber { get; private set; }

        public string LastErrorMessage { get; private set; }

        public void ProcessingSuccess(string extension, long bytesProcessed)
        {
            FilesCopied++;
            BytesCopied += bytesProcessed;

            // TryGetValue leaves count at 0 for a new extension, so the first file stores 1; a
            // null extension makes the dictionary throw.
            FilesPerExtension.TryGetValue(extension, out var count);
            FilesPerExtension[extension] = count + 1;
        }

        /// <summary>
        /// A file already on the destination.
        /// </summary>
        public void ProcessingSkipped(long size)
        {
            FilesSkipped++;
            BytesSkipped += size;
        }

        public void ProcessingFailure(int errorNumber, bool failedOnSource, bool isFile, string message)
        {
            // Each failure counts as either a file or a folder, and also as a source failure when
            // flagged: two file failures and one folder failure, one of them on the source, give
            // 2, 1 and 1.
            if (isFile)
            {
                FilesFailed++;
            }
            else
            {
                FoldersFailed++;
            }

            if (failedOnSource)
            {
                FailuresOnSource++;
            }

            // Each call overwrites these, so only the latest error's number and message are kept.
            LastErrorNumber = errorNumber;
            LastErrorMessage = message;
        }
    }
}
