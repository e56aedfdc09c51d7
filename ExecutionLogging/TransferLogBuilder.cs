/*
 * Turns a ProcessReport into plain-text logs, using the labels and settings kept by
 * LogBuilderBase. WriteReport builds the full text on each call and writes it either through the
 * destination storage's stream provider or with File into the application's folders. BuildText
 * lays out the header, the summary, the non-empty lists and one line per entry through
 * FormatEntry. WriteWarningReport writes a shorter text holding only the missing and modified
 * lists. The transfer log's file name is chosen on the first WriteReport and kept in m_FileName
 * for every later write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrateNix;
using ExecutionLogging.Interfaces;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;
using Utilities.Enums;
using Utilities.Formatting;

namespace ExecutionLogging
{
    /// <summary>
    /// Writes a transfer's report as plain text, either in the destination root folder or in the
    /// application's "Transfer Logs" folder (and the ExtraLogLocation folder when set).
    /// </summary>
    internal class TransferLogBuilder : LogBuilderBase
    {
        /// <summary>
        /// Kept for the builder's lifetime, so every WriteReport call, local or destination, writes
        /// under one name, and a repeated Finish overwrites the earlier file.
        /// </summary>
        private string m_FileName;

        public TransferLogBuilder(LicenseState licenseState, HedgeMode hedgeMode, SourceNode sourceNode, DestinationNode destinationNode)
            : base(licenseState, hedgeMode, sourceNode, destinationNode)
        {
        }

        /// <summary>
        /// Returns the path written. Both places get the same file name.
        /// </summary>
        public override string WriteReport(ProcessReport report, string finaldestinationRootFolder, bool writeToDestinationFolder, HashSet<string> mhlScopes = null)
        {
            if (m_FileName == null)
            {
                m_FileName = BuildFileName("Transfer Log ", ".txt");
            }

            // GetBytes adds no byte order mark, so the transfer log files start directly with the
            // text.
            var bytes = Encoding.UTF8.GetBytes(BuildText(report, finaldestinationRootFolder, mhlScopes));

            if (writeToDestinationFolder)
            {
                var fileName = Path.Combine(finaldestinationRootFolder, m_FileName);
                // FileMode.Create replaces a log of the same name already in the destination root
                // folder.
                using (var stream = m_Storage.StreamProvider.GetStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                return fileName;
            }

            // Exceptions from creating this folder or writing this file reach the caller; only the
            // extra location below is caught here.
            var folder = Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, SettingProvider.TRANSFER_LOGS_FOLDERNAME);
            Directory.CreateDirectory(folder);
            var logFileName = Path.Combine(folder, m_FileName);
            File.WriteAllBytes(logFileName, bytes);

            // The extra copy is written only with the local copy, never on the destination call;
            // its failure is only logged, so the local path is still returned.
            var extraLogLocation = SettingProvider.Instance.GetSetting("ExtraLogLocation").GetValue<string>();
            if (!string.IsNullOrWhiteSpace(extraLogLocation))
            {
                try
                {
                    Directory.CreateDirectory(extraLogLocation);
                    File.WriteAllBytes(Path.Combine(extraLogLocation, m_FileName), bytes);
                }
                catch (Exception e)
                {
                    m_Logger.Error($"Writing the transfer log to '{extraLogLocation}' failed: {e.Message}");
                }
            }

            return logFileName;
        }

        /// <summary>
        /// Writes the missing and modified items of a checkpoint in the application's
        /// "Warning Logs" folder and returns its path.
        /// </summary>
        public string WriteWarningReport(ProcessReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine(VersionInfo);
            sb.AppendLine();
            sb.AppendLine("Warning log");
            sb.AppendLine("Source:      " + m_SourceLabel);
            sb.AppendLine("Destination: " + m_DestinationLabel);
            AppendList(sb, "Missing folders", report.MissingFolders);
            AppendList(sb, "Missing files", report.MissingFiles);
            AppendList(sb, "Modified files", report.ModifiedFiles);

            var folder = Path.Combine(SettingProvider.Instance.HedgeApplicationDataFolder, SettingProvider.WARNING_LOGS_FOLDERNAME);
            Directory.CreateDirectory(folder);
            // BuildFileName is called on every call here rather than cached as in WriteReport.
            var fileName = Path.Combine(folder, BuildFileName("Warning Log ", ".txt"));
            // Passing Encoding.UTF8 to WriteAllText writes a byte order mark, unlike the GetBytes
            // path of WriteReport.
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);

            return fileName;
        }

        private string BuildText(ProcessReport report, string finaldestinationRootFolder, HashSet<string> mhlScopes)
        {
            var sb = new StringBuilder();
            sb.AppendLine(VersionInfo);
            sb.AppendLine();
            sb.AppendLine("Transfer log");
            sb.AppendLine("Source:             " + m_SourceLabel);
            sb.AppendLine("Destination:        " + m_DestinationLabel);
            sb.AppendLine("Destination folder: " + finaldestinationRootFolder);
            sb.AppendLine("Status:             " + report.Status.GetEnumDescription());
            sb.AppendLine("Started:            " + FormatDate(report.Started));
            sb.AppendLine("Finished:           " + FormatDate(report.Finished));
            // Both times come from DateTime.Now and Started is the last Commence, so this is the
            // run's wall-clock length.
            var duration = report.Finished - report.Started;
            sb.AppendLine($"Duration:           {duration.ToFormattedString()}");
            // With legacy checksums the hash type is followed by " (legacy: A, B)"; a null or
            // empty list adds nothing after it.
            sb.AppendLine("Checksum:           " + m_HashType + (m_LegacyChecksums != null && m_LegacyChecksums.Count > 0 ? " (legacy: " + string.Join(", ", m_LegacyChecksums) + ")" : string.Empty));
            sb.AppendLine("Checkpoint:         " + (m_CheckpointEnabled ? m_CheckpointMode.ToString() : "Off"));
            sb.AppendLine("License:            " + m_LicenseState);
            sb.AppendLine("Mode:               " + m_HedgeMode);

            // mhlScopes is optional, and a null or empty set writes no section; the listed order
            // follows the set's enumeration, not a sort.
            if (mhlScopes != null && mhlScopes.Count > 0)
            {
                AppendList(sb, "ASC MHL histories on the source", mhlScopes.ToList());
            }

            sb.AppendLine();
            sb.AppendLine("Summary");
            sb.AppendLine($"Files copied:                    {report.FilesCopied} ({report.BytesCopied} bytes)");
            sb.AppendLine($"Files already on destination:    {report.FilesSkippedExisting} ({report.BytesSkippedExisting} bytes)");
            sb.AppendLine($"Files skipped:                   {report.FilesSkipped}");
            sb.AppendLine($"Files filtered:                  {report.FilesFiltered}");
            sb.AppendLine($"Folders filtered:                {report.FoldersFiltered}");
            sb.AppendLine($"Warnings:                        {report.Warnings}");
            sb.AppendLine($"Failures:                        {report.Failures}");

            AppendList(sb, "Missing folders", report.MissingFolders);
            AppendList(sb, "Missing files", report.MissingFiles);
            AppendList(sb, "Modified files", report.ModifiedFiles);

            sb.AppendLine();
            sb.AppendLine("Files");
            foreach (var entry in report.Entries)
            {
                sb.AppendLine(FormatEntry(entry));
            }

            return sb.ToString();
        }

        /// <summary>
        /// E.g. "Copied    D:\A001.mov -> E:\Day1\A001.mov | 1024 bytes | 2024-03-07 09:05:02 | 94c399c2a9a21f9a".
        /// </summary>
        private static string FormatEntry(ProcessReportEntry entry)
        {
            var parts = new List<string>
            {
                entry.Outcome.PadRight(18) + entry.Source + (string.IsNullOrEmpty(entry.Destination) ? string.Empty : " -> " + entry.Destination)
            };

            // Zero-byte files and entries logged with size 0, such as skips, show no size.
            if (entry.Size > 0)
            {
                parts.Add(entry.Size + " bytes");
            }

            if (entry.LastWriteTimeUtc.HasValue)
            {
                // The time is stored in UTC and shown in the machine's local time, like Started
                // and Finished.
                parts.Add(FormatDate(entry.LastWriteTimeUtc.Value.ToLocalTime()));
            }

            var hashes = GetHashes(entry.HashValues);
            if (hashes.Length > 0)
            {
                parts.Add(string.Join(" / ", hashes));
            }

            // Legacy checksums are joined with spaces, set apart from the " / " between the main
            // hashes.
            if (entry.HashValues.LegacyChecksums != null && entry.HashValues.LegacyChecksums.Length > 0)
            {
                parts.Add("legacy " + string.Join(" ", entry.HashValues.LegacyChecksums));
            }

            if (entry.Hidden)
            {
                parts.Add("hidden");
            }

            if (entry.Retry)
            {
                parts.Add("retry");
            }

            if (!string.IsNullOrEmpty(entry.Reason))
            {
                parts.Add(entry.Reason);
            }

            // A skipped entry with a reason becomes the padded outcome and source, then " | " and
            // the reason.
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// The distinct hashes taken of the file; equal source and destination hashes show once.
        /// </summary>
        private static string[] GetHashes(HashValues hashValues)
        {
            // The order is checkpoint, copy read, copy write, verification source, verification
            // destination; empty hashes are dropped, and a copy read hash "abc" and a verification
            // hash "ABC" count as one.
            return new[] { hashValues.CheckpointHash, hashValues.CopyReadHash, hashValues.CopyWriteHash, hashValues.VerificationSourceHash, hashValues.VerificationDestinationHash }
                .Where(hash => !string.IsNullOrEmpty(hash))
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .ToArray();
        }

        private static void AppendList(StringBuilder sb, string title, List<string> items)
        {
            // An empty list writes nothing, not even its title, so a section appears only when
            // there is something to list.
            if (items.Count == 0)
            {
                return;
            }

            sb.AppendLine();
            // Two items under "Missing files" give the title "Missing files (2)", followed by each
            // item indented two spaces.
            sb.AppendLine($"{title} ({items.Count})");
            items.ForEach(item => sb.AppendLine("  " + item));
        }

        private static string FormatDate(DateTime date)
        {
            // The invariant culture and a 24-hour pattern keep dates the same on every machine,
            // whatever its regional settings.
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
