/*
 * Holds the counters, flags and lists that ExecutionLog fills during a transfer and
 * TransferLogBuilder reads to write the logs. The lists are created in the constructor and have
 * private setters, so they are never null and can be filled but not replaced.
 */
using System;
using System.Collections.Generic;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// The outcome of one transfer that a report builder writes out.
    /// </summary>
    public class ProcessReport
    {
        public ProcessReport()
        {
            Entries = new List<ProcessReportEntry>();
            MissingFolders = new List<string>();
            MissingFiles = new List<string>();
            ModifiedFiles = new List<string>();
        }

        public DateTime Started { get; set; }

        public DateTime Finished { get; set; }

        /// <summary>
        /// Internal, so only this assembly sets it; ExecutionLog sets it in Finish, and until then
        /// it holds the enum's default.
        /// </summary>
        internal ReportStatus Status { get; set; }

        /// <summary>
        /// One entry per file or folder outcome, in the order logged.
        /// </summary>
        public List<ProcessReportEntry> Entries { get; private set; }

        public List<string> MissingFolders { get; private set; }

        public List<string> MissingFiles { get; private set; }

        public List<string> ModifiedFiles { get; private set; }

        public bool Failed { get; set; }

        public bool Canceled { get; set; }

        public int FilesCopied { get; set; }

        public long BytesCopied { get; set; }

        public int FilesSkippedExisting { get; set; }

        public long BytesSkippedExisting { get; set; }

        public int FilesSkipped { get; set; }

        public int FilesFiltered { get; set; }

        public int FoldersFiltered { get; set; }

        public int Warnings { get; set; }

        public int Failures { get; set; }
    }
}
