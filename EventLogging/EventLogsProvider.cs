/*
 * Turns disk and transfer events into flat EVENT_* strings, logs each event through log4net and,
 * for the three events that have a script setting, starts that script with the strings as its
 * environment. Each public method except CheckpointIssue builds its dictionary through a GetValues
 * overload and hands it to Report; DiskIdle adds three flags first. CheckpointIssue only logs a
 * warning. One shared instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BrateNix;
using EventLogging.Interfaces;

namespace EventLogging
{
    /// <summary>
    /// Logs the events the engine and transfers report and runs the script the EventScript setting
    /// holds for DiskAdded, DiskRemoved and FileCopyCompleted. A script gets no arguments: the
    /// event's data are in environment variables named EVENT_*, EVENT_NAME being the event.
    /// </summary>
    public class EventLogsProvider
    {
        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lazy&lt;T&gt;, with its default thread safety, creates the instance once on first use of
        /// Instance, even when several threads ask at the same time; the private constructor stops
        /// other code from making a second one.
        /// </summary>
        private static readonly Lazy<EventLogsProvider> m_Instance = new Lazy<EventLogsProvider>(() => new EventLogsProvider());

        public static EventLogsProvider Instance
        {
            get { return m_Instance.Value; }
        }

        private EventLogsProvider()
        {
        }

        public void DiskAdded(DiskInformation diskInformation)
        {
            // The true flag lets Report look up a script; DiskIdle and DiskBusy pass false because
            // EventScript has no case for them.
            Report("DiskAdded", GetValues(diskInformation), true);
        }

        public void DiskRemoved(DiskInformation diskInformation)
        {
            Report("DiskRemoved", GetValues(diskInformation), true);
        }

        /// <summary>
        /// The flags say whether the disk is still a transfer's source or destination or is being
        /// repaired.
        /// </summary>
        public void DiskIdle(DiskInformation diskInformation, bool transferringFrom, bool transferringTo, bool repairing)
        {
            var values = GetValues(diskInformation);
            // bool.ToString gives "True" or "False", and these keys join the disk values so Report
            // logs them with the rest.
            values["EVENT_TRANSFERRINGFROM"] = transferringFrom.ToString();
            values["EVENT_TRANSFERRINGTO"] = transferringTo.ToString();
            values["EVENT_REPAIRING"] = repairing.ToString();

            Report("DiskIdle", values, false);
        }

        public void DiskBusy(DiskInformation diskInformation)
        {
            Report("DiskBusy", GetValues(diskInformation), false);
        }

        public void FileCopyCompleted(FileCopyInformation fileCopyInformation)
        {
            Report("FileCopyCompleted", GetValues(fileCopyInformation), true);
        }

        /// <summary>
        /// A file that was already on the destination, or locked there, during a checkpoint.
        /// </summary>
        public void CheckpointIssue(string path)
        {
            // Only a log line is written: no EVENT_* values are built and no script runs for this
            // event.
            m_Logger.Warn($"CheckpointIssue: {path}");
        }

        /// <summary>
        /// Logs the event with its values and, for events with a script setting, starts the script
        /// without waiting for it.
        /// </summary>
        private void Report(string eventName, Dictionary<string, string> values, bool hasScript)
        {
            // The name is added to the caller's dictionary so the script receives it as
            // EVENT_NAME; the log line below leaves it out because the event name already leads
            // that line.
            values["EVENT_NAME"] = eventName;
            m_Logger.Info($"{eventName}: {string.Join(", ", values.Where(v => v.Key != "EVENT_NAME").Select(v => v.Key.Substring("EVENT_".Length) + "=" + v.Value))}");

            if (!hasScript)
            {
                return;
            }

            try
            {
                // The event name is used as the setting detail, so it must match a case in
                // EventScript; anything thrown here lands in the catch below and is only logged.
                var script = SettingProvider.Instance.GetSetting("EventScript").GetValue<string>(eventName);
                if (string.IsNullOrWhiteSpace(script))
                {
                    return;
                }

                // The script path is the file to run, with no arguments; UseShellExecute must stay
                // false because ProcessStartInfo applies EnvironmentVariables only when the shell
                // is not used.
                var startInfo = new ProcessStartInfo(script)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                foreach (var value in values)
                {
                    // Entries are added over a copy of this process's environment, and null
                    // values, such as a missing title, become empty strings.
                    startInfo.EnvironmentVariables[value.Key] = value.Value ?? string.Empty;
                }

                // Disposing releases only the Process handle; the script keeps running and its
                // exit code is never read.
                using (Process.Start(startInfo))
                {
                }

                m_Logger.Info($"{eventName}: started script '{script}'");
            }
            catch (Exception e)
            {
                // Any failure, such as a missing script file, is logged with its message and not
                // rethrown, so the caller carries on.
                m_Logger.Error($"{eventName}: the event script could not be started: {e.Message}");
            }
        }

        private static Dictionary<string, string> GetValues(DiskInformation diskInformation)
        {
            // Numbers use the invariant culture so scripts get digits without locale separators,
            // and MountedAt uses the round-trip "o" format; string fields may be null and are
            // turned into empty strings in Report.
            return new Dictionary<string, string>
            {
                { "EVENT_TITLE", diskInformation.Title },
                { "EVENT_ROOTFILEPATH", diskInformation.RootFilePath },
                { "EVENT_DEVICENAME", diskInformation.DeviceName },
                { "EVENT_ALLOWED", diskInformation.Allowed.ToString() },
                { "EVENT_HIDDEN", diskInformation.Hidden.ToString() },
                { "EVENT_DISKSIZE", diskInformation.DiskSize.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_AVAILABLEDISKSPACE", diskInformation.AvailableDiskSpace.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_MOUNTEDAT", diskInformation.MountedAt.ToString("o", CultureInfo.InvariantCulture) },
                { "EVENT_PROTOCOLNAME", diskInformation.ProtocolName },
                { "EVENT_VOLUMEKIND", diskInformation.VolumeKind },
                { "EVENT_MODELNAME", diskInformation.ModelName }
            };
        }

        /// <summary>
        /// Source paths are joined with '|', which no path holds; extensions read ".mov=3;.xml=1".
        /// </summary>
        private static Dictionary<string, string> GetValues(FileCopyInformation fileCopyInformation)
        {
            // A null SourcePaths gives an empty string, and FilesPerExtension is set by the
            // FileCopyInformation constructor; SecondsRemaining is a double, so the invariant
            // culture prints it with a '.' decimal point, e.g. 12.5.
            return new Dictionary<string, string>
            {
                { "EVENT_FINALSTATE", fileCopyInformation.FinalState },
                { "EVENT_SOURCEPATHS", fileCopyInformation.SourcePaths != null ? string.Join("|", fileCopyInformation.SourcePaths) : string.Empty },
                { "EVENT_DESTINATIONPATH", fileCopyInformation.DestinationPath },
                { "EVENT_STARTED", fileCopyInformation.Started.ToString("o", CultureInfo.InvariantCulture) },
                { "EVENT_FILESCOPIED", fileCopyInformation.FilesCopied.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_BYTESCOPIED", fileCopyInformation.BytesCopied.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_EXTENSIONS", string.Join(";", fileCopyInformation.FilesPerExtension.Select(e => e.Key + "=" + e.Value)) },
                { "EVENT_FILESSKIPPED", fileCopyInformation.FilesSkipped.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_BYTESSKIPPED", fileCopyInformation.BytesSkipped.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_FILESFAILED", fileCopyInformation.FilesFailed.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_FOLDERSFAILED", fileCopyInformation.FoldersFailed.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_FAILURESONSOURCE", fileCopyInformation.FailuresOnSource.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_LASTERRORNUMBER", fileCopyInformation.LastErrorNumber.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_LASTERRORMESSAGE", fileCopyInformation.LastErrorMessage },
                { "EVENT_SECONDSREMAINING", fileCopyInformation.SecondsRemaining.ToString(CultureInfo.InvariantCulture) },
                { "EVENT_VERIFICATIONPROGRESS", fileCopyInformation.VerificationProgress.ToString(CultureInfo.InvariantCulture) }
            };
        }
    }
}
