using System;
using IBusinessLogic.Entities.Hash;

namespace ExecutionLogging.Interfaces
{
    /// <summary>
    /// One line of a report: what happened to a file or folder, where it went and why.
    /// </summary>
    public class ProcessReportEntry
    {
        /// <summary>
        /// E.g. "Copied", "Already there", "Skipped", "Filtered", "Warning", "Failed".
        /// </summary>
        public string Outcome { get; set; }

        public string Source { get; set; }

        public string Destination { get; set; }

        public long Size { get; set; }

        public bool Hidden { get; set; }

        public DateTime? CreationTimeUtc { get; set; }

        public DateTime? LastWriteTimeUtc { get; set; }

        public HashValues HashValues { get; set; }

        /// <summary>
        /// The reason and error text of a file that was not copied as planned; null otherwise.
        /// </summary>
        public string Reason { get; set; }

        public bool Retry { get; set; }
    }
}
