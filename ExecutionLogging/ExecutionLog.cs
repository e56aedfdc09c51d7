/*
 * Collects the outcome of every file and folder of one transfer into a single ProcessReport and,
 * when the run ends, turns it into text files through a TransferLogBuilder. Each Log method takes
 * m_Lock, bumps a counter or flag on the report and, for file and folder outcomes, appends an
 * entry through Add, so calls may come from several threads. Finish stamps the end time and status
 * and then asks the builder for two copies, first the local one and then the destination one.
 * GetWarningLog reads the missing and modified lists from the same report and writes them once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;

namespace ExecutionLogging
{
    /// <summary>
    /// Records each file outcome of one transfer to one destination and, on Finish, writes the
    /// transfer log in the application's "Transfer Logs" folder and in the destination root folder.
    /// </summary>
    public class ExecutionLog : IExecutionLog
    {
        /// <summary>
        /// One logger for the class, named after the type that declares this field.
        /// </summary>
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Guards the report and m_WarningLogFileName; all public methods but Commence take it, and
        /// Add relies on its callers already holding it.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly ProcessReport m_Report;
        private readonly TransferLogBuilder m_Builder;
        /// <summary>
        /// Null until the warning log has been written; after that GetWarningLog returns this path
        /// without writing again.
        /// </summary>
        private string m_WarningLogFileName;

        public ExecutionLog(LicenseState licenseState, HedgeMode hedgeMode, SourceNode sourceNode, DestinationNode destinationNode)
        {
            // Started is set here so a log finished without Commence still has a start time;
            // Commence overwrites it.
            m_Report = new ProcessReport { Started = DateTime.Now };
            m_Builder = new TransferLogBuilder(licenseState, hedgeMode, sourceNode, destinationNode);
        }

        public void Commence()
        {
            // The written Duration is measured from this call, so it leaves out any time between
            // construction and start.
            m_Report.Started = DateTime.Now;
        }

        /// <summary>
        /// Returns the path of the log in the "Transfer Logs" folder, the destination's copy when
        /// only that one could be written, or an empty string when neither could.
        /// </summary>
        public string Finish(string destinationRootFolder, HashSet<string> ascmhlScopes, bool transferLimited)
        {
            lock (m_Lock)
            {
                // Finished and Status are set before either write because the builder puts both
                // into the text.
                m_Report.Finished = DateTime.Now;
                m_Report.Status = GetStatus(transferLimited);

                string localFileName = null;
                string destinationFileName = null;

                try
                {
                    // The local copy is tried first; a failure is only logged, so the destination
                    // copy is still attempted and one bad location does not lose the other.
                    localFileName = m_Builder.WriteReport(m_Report, destinationRootFolder, false, ascmhlScopes);
                }
                catch (Exception e)
                {
                    m_Logger.Error($"Writing the transfer log failed: {e.Message}");
                }

                try
                {
                    // The builder reuses the file name it chose on the first write, so both copies
                    // carry the same name.
                    destinationFileName = m_Builder.WriteReport(m_Report, destinationRootFolder, true, ascmhlScopes);
                }
                catch (Exception e)
                {
                    m_Logger.Error($"Writing the transfer log to '{destinationRootFolder}' failed: {e.Message}");
                }

                return localFileName ?? destinationFileName ?? string.Empty;
            }
        }

        /// <summary>
        /// Null when no folder or file went missing or was modified; otherwise the warning log,
        /// written on the first call.
        /// </summary>
        public string GetWarningLog(out int missingFolderCount, out int missingFileCount, out int modifiedFileCount)
        {
            lock (m_Lock)
            {
                // The counts are filled even when null is returned, so callers can show them
                // without any file.
                missingFolderCount = m_Report.MissingFolders.Count;
                missingFileCount = m_Report.MissingFiles.Count;
                modifiedFileCount = m_Report.ModifiedFiles.Count;

                if (missingFolderCount + missingFileCount + modifiedFileCount == 0)
                {
                    return null;
                }

                // The file is written once: items added to the lists later never reach it, and
                // later calls return the first path.
                if (m_WarningLogFileName == null)
                {
                    try
                    {
                        // If writing throws, the field stays null, so this call returns null just
                        // like the no-warning case and the next call tries again.
                        m_WarningLogFileName = m_Builder.WriteWarningReport(m_Report);
                    }
                    catch (Exception e)
                    {
                        m_Logger.Error($"Writing the warning log failed: {e.Message}");
                    }
                }

                return m_WarningLogFileName;
            }
        }

        public void LogFileExecutionSuccess(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, bool Retry = false)
        {
            lock (m_Lock)
            {
                // The counter and the entry change under the same lock, so the Files copied total
                // equals the number of Copied entries.
                m_Report.FilesCopied++;
                m_Report.BytesCopied += bytesProcessed;
                Add("Copied", sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, null, Retry);
            }
        }

        public void LogSkippedExisting(string sourceFileName, bool hidden, string destinationFileName, long sourceFileSize)
        {
            lock (m_Lock)
            {
                m_Report.FilesSkippedExisting++;
                m_Report.BytesSkippedExisting += sourceFileSize;
                // No timestamps are passed, so the entry shows no date; the source size is both
                // shown and counted as bytes already on the destination.
                Add("Already there", sourceFileName, hidden, null, null, destinationFileName, sourceFileSize, new HashValues(), null, false);
            }
        }

        public void LogSkipped(string sourcePath, bool hidden, CopyFileFailureReason reason, string errorMessage)
        {
            lock (m_Lock)
            {
                m_Report.FilesSkipped++;
                // Size 0 keeps the size out of the entry line, and the reason text comes from
                // FormatReason.
                Add("Skipped", sourcePath, hidden, null, null, null, 0, new HashValues(), FormatReason(reason, errorMessage), false);
            }
        }

        public void LogFilteredFile(string sourceFileName, long sourceFileSize)
        {
            lock (m_Lock)
            {
                m_Report.FilesFiltered++;
                // Filtered files are counted apart from skipped ones and do not turn the status
                // into warnings.
                Add("Filtered", sourceFileName, false, null, null, null, sourceFileSize, new HashValues(), null, false);
            }
        }

        public void LogFilteredFolder(string sourcePath)
        {
            lock (m_Lock)
            {
                m_Report.FoldersFiltered++;
                Add("Filtered folder", sourcePath, false, null, null, null, 0, new HashValues(), null, false);
            }
        }

        public void LogFileExecutionFailure(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
        {
            lock (m_Lock)
            {
                m_Report.Failures++;
                Add("Failed", sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, FormatReason(executionFailure, errorMessage), Retry);
            }
        }

        public void LogFileExecutionWarning(string sourceFileName, bool hidden, DateTime creationTimeUtc, DateTime lastWriteTimeUtc, string destinationFileName, long bytesProcessed, HashValues hashValues, CopyFileFailureReason executionFailure, string errorMessage, bool Retry = false)
        {
            lock (m_Lock)
            {
                m_Report.Warnings++;
                Add("Warning", sourceFileName, hidden, creationTimeUtc, lastWriteTimeUtc, destinationFileName, bytesProcessed, hashValues, FormatReason(executionFailure, errorMessage), Retry);
            }
        }

        /// <summary>
        /// The transfer as a whole failed.
        /// </summary>
        public void LogFailure()
        {
            lock (m_Lock)
            {
                // Failed outranks every other state in GetStatus, whatever the file counters say.
                m_Report.Failed = true;
            }
        }

        public void LogCanceled()
        {
            lock (m_Lock)
            {
                m_Report.Canceled = true;
            }
        }

        public void LogMissingFolder(string missingFolder)
        {
            lock (m_Lock)
            {
                // Duplicates are kept, so a folder logged twice is listed and counted twice.
                m_Report.MissingFolders.Add(missingFolder);
            }
        }

        public void LogMissingFile(string missingFile)
        {
            lock (m_Lock)
            {
                m_Report.MissingFiles.Add(missingFile);
            }
        }

        public void LogModifiedFile(string modifiedFile)
        {
            lock (m_Lock)
            {
                m_Report.ModifiedFiles.Add(modifiedFile);
            }
        }

        /// <summary>
        /// Failures outrank a cancel, a cancel outranks a limited run, and any warning, skip or
        /// missing item turns success into "completed with warnings".
        /// </summary>
        private ReportStatus GetStatus(bool transferLimited)
        {
            // For example, Failures 0 with Canceled true and transferLimited true gives CANCELED;
            // with neither flag set and one skipped file it gives WARNINGS.
            if (m_Report.Failed || m_Report.Failures > 0)
            {
                return ReportStatus.FAILED;
            }

            if (m_Report.Canceled)
            {
                return ReportStatus.CANCELED;
            }

            if (transferLimited)
            {
                return ReportStatus.SUCCESS_LIMITED;
            }

            // Files already on the destination and filtered files are not in this sum, so on their
            // own they leave a run at SUCCESS.
            if (m_Report.Warnings + m_Report.FilesSkipped + m_Report.MissingFolders.Count + m_Report.MissingFiles.Count + m_Report.ModifiedFiles.Count > 0)
            {
                return ReportStatus.WARNINGS;
            }

            return ReportStatus.SUCCESS;
        }

        private void Add(string outcome, string source, bool hidden, DateTime? creationTimeUtc, DateTime? lastWriteTimeUtc, string destination, long size, HashValues hashValues, string reason, bool retry)
        {
            // Entries keep the order of the calls, which is the order the Files section of the log
            // lists them in.
            m_Report.Entries.Add(new ProcessReportEntry
            {
                Outcome = outcome,
                Source = source,
                Hidden = hidden,
                CreationTimeUtc = creationTimeUtc,
                LastWriteTimeUtc = lastWriteTimeUtc,
                Destination = destination,
                Size = size,
                HashValues = hashValues,
                Reason = reason,
                Retry = retry
            });
        }

        /// <summary>
        /// E.g. "SOURCEREADERROR: The device is not ready."
        /// </summary>
        private static string FormatReason(CopyFileFailureReason reason, string errorMessage)
        {
            // A null or empty message gives just the enum name, without a trailing colon.
            return string.IsNullOrEmpty(errorMessage) ? reason.ToString() : reason + ": " + errorMessage;
        }
    }
}
