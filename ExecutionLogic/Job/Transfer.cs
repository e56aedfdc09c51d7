/*
 * Tracks one copy job that moves a source node's files to one destination and reports on it from
 * start to finish. IndexDestination must run first: it compares the source index with the
 * destination and fills ProcessList with the items to copy, plus the byte totals for copied and
 * skipped files. StartProcessing, the progress handlers and the completion test in
 * AddProcessResult all read those values. While the copy runs, progress callbacks update bytes,
 * speed, percentages and time remaining, and each change goes to PropertyChanged listeners and,
 * when enabled, to ConnectController. Results are collected under m_ProcessResultsLock. When every
 * queued item has a result, or a fatal error is reported, AddProcessResult calls Finish. Private
 * helpers check the destination copies, derive the final JobStatus from the results, and write the
 * transfer log, event record and warning alert.
 */
using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogging;
using ExecutionLogging.Interfaces;
using ExecutionLogic.Process;
using BrateNix;
using IBusinessLogic.Alert;
using IBusinessLogic.Entities.FileSystemInfo;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using LongPath;
using Resources;
using Resources.Types;
using Sentry;
using FenleNex.Win.SharedDependencies.Connect;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using Utilities.Collection;
using Utilities.FileSystem;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ExecutionLogic.Job
{
    public partial class Transfer : ITransfer
    {
        /// <summary>
        /// Carries both execution and deletion notifications; the args type tells them apart
        /// (JobExecutionEventArgs or JobDeletionEventArgs).
        /// </summary>
        public event JobExecutionEventHandler ExecutionEvent;
        /// <summary>
        /// Raised by NotifyPropertyChanged. Most setters raise it only on a real change, but Status
        /// raises it on every assignment.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public ITransferGroup TransferGroup { get; private set; }
        public DateTime CreationTime { get; private set; }

        public int Index { get; private set; }
        public Guid Identifier { get; private set; }

        public SourceNode SourceNode { get; private set; }
        public DestinationNode DestinationNode { get; private set; }

        /// <summary>
        /// Destination paths are built by plain string concatenation of this root and each relative
        /// path, not Path.Combine. Any separator between them has to come from one of the two
        /// parts.
        /// </summary>
        public string FinalDestinationRoot { get; private set; }


        /// <summary>
        /// Total size of the files IndexDestination queued in ProcessList. Skipped existing files
        /// and filtered zero-byte files are not counted here.
        /// </summary>
        public long TotalBytesToProcess { get; private set; }

        /// <summary>
        /// Total size of files that already exist on the destination. Every percentage and remote
        /// update counts these bytes as done from the start.
        /// </summary>
        public long TotalBytesToSkip { get; private set; }

        public long CurrentBytesPreChecked { get; private set; }

        /// <summary>
        /// Taken as-is from the latest write report and compared with TotalBytesToProcess. The
        /// reports are therefore expected to carry a running total for the whole job, not a
        /// per-file count.
        /// </summary>
        public long CurrentBytesTransferred { get; private set; }

        public long CurrentBytesVerified { get; private set; }

        public TransferJobFailureReason FailureReason { get; private set; }

        /// <summary>
        /// Key is the source process Index and value is the destination path it will be written to.
        /// Its Count is the number of results AddProcessResult waits for before calling Finish.
        /// </summary>
        public Dictionary<long, string> ProcessList { get; private set; }

        /// <summary>
        /// Copy code reports bytes through this. HandleWriteProgressUpdates turns each report into
        /// bytes, speed, percentage and time remaining.
        /// </summary>
        public IProgress<ByteProgress> WriteProgress { get; private set; }

        public IProgress<ByteProgress> VerificationProgress { get; private set; }

        public DateTime? EndTime { get; private set; }

        /// <summary>
        /// A read-only view over the live list, so later additions show through. Reading it does
        /// not take m_ProcessResultsLock.
        /// </summary>
        public IReadOnlyCollection<IProcessResult> ProcessResults
        {
            get
            {
                return m_ProcessResults.AsReadOnly();
            }
        }

        public ISpeed WriteSpeed { get; set; }

        public ISpeed VerificationSpeed { get; set; }

        /// <summary>
        /// Returns 0 until IndexDestination creates WriteSpeed.
        /// </summary>
        public long CurrentWriteSpeed
        {
            get
            {
                return WriteSpeed?.Currentspeed ?? 0;
            }
        }

        public long CurrentVerificationSpeed
        {
            get
            {
                return VerificationSpeed?.Currentspeed ?? 0;
            }
        }

        /// <summary>
        /// Measured from the Started time that StartProcessing stamps on m_FileCopyInformation; it
        /// means little before that call.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get
            {
                return DateTime.Now - this.m_FileCopyInformation.Started;
            }
        }

        public TransferProcessState TransferProcessState { get; private set; }

        public TransferType TransferType { get; set; }

        /// <summary>
        /// Counts only results passed through AddProcessResult. Filtered and invalid entries that
        /// IndexDestination adds straight to the list are not counted, so they never delay
        /// completion.
        /// </summary>
        public int ProcessResultsCount { get; private set; }

        public bool ContinueWithBrokenMediaFiles { get; set; }

        /// <summary>
        /// Sequence number for ConnectController updates, starting at 1. Every update sends the
        /// current value and then increments it, so each message carries a higher number than the
        /// one before.
        /// </summary>
        private int m_sequenceIndex = 1;

        private string m_CurrentFile;
        public string CurrentFile
        {
            get
            {
                return m_CurrentFile;
            }
            private set
            {
                if (m_CurrentFile != value)
                {
                    m_CurrentFile = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private int m_CopyProgress;
        public int CopyProgress
        {
            get
            {
                return m_CopyProgress;
            }
            set
            {
                // Ignored when the rounded percentage has not changed. This keeps remote updates
                // and property notifications to at most one per percentage step.
                if (m_CopyProgress != value)
                {
                    m_CopyProgress = value;

                    if (m_connectEnabled) {
                        // In PRESERVEALL mode done bytes are transferred plus skipped. In other
                        // modes they are the average of transferred and verified bytes plus
                        // skipped, because each byte is both written and verified.
                        if (TransferType == TransferType.PRESERVEALL)
                        {
                            ConnectController.Instance.UpdateTransfer(this.Identifier, this.DestinationNode.Storage.GetRelativePathFromRoot(this.DestinationNode.Path).Trim('\\'), this.TotalBytesToProcess + this.TotalBytesToSkip, this.CurrentBytesTransferred + this.TotalBytesToSkip, this.CurrentWriteSpeed, (long)this.ExpectedTimeRemaining.TotalSeconds, this.m_sequenceIndex++, this.Status);
                        }
                        else
                        {
                            // Example: transferred 600, verified 400, skipped 200 gives (600 +
                            // 400) / 2 + 200 = 700 done bytes, out of TotalBytesToProcess +
                            // TotalBytesToSkip. Integer division drops any half byte.
                            ConnectController.Instance.UpdateTransfer(this.Identifier, this.DestinationNode.Storage.GetRelativePathFromRoot(this.DestinationNode.Path).Trim('\\'), this.TotalBytesToProcess + this.TotalBytesToSkip, (this.CurrentBytesTransferred + this.CurrentBytesVerified) / 2 + this.TotalBytesToSkip, this.CurrentWriteSpeed, (long)this.ExpectedTimeRemaining.TotalSeconds, this.m_sequenceIndex++, this.Status);
                        }

                    }

                    NotifyPropertyChanged();
                }
            }
        }

        private int m_ValidationProgress;
        public int ValidationProgress
        {
            get
            {
                return m_ValidationProgress;
            }
            set
            {
                // Values are dropped unless Status is PROCESSING. For this reason StartProcessing
                // sets PROCESSING before SetVerificationProgressAtStart. The constructor's
                // assignment of 0 also has no effect.
                if (m_ValidationProgress != value && Status == JobStatus.PROCESSING)
                {
                    m_ValidationProgress = value;

                    // PRESERVEALL reports only write progress through CopyProgress, so
                    // verification changes are not sent remotely in that mode.
                    if (this.TransferType != TransferType.PRESERVEALL && m_connectEnabled)
                    {
                        ConnectController.Instance.UpdateTransfer(this.Identifier, this.DestinationNode.Storage.GetRelativePathFromRoot(this.DestinationNode.Path).Trim('\\'), this.TotalBytesToProcess + this.TotalBytesToSkip, (this.CurrentBytesTransferred + this.CurrentBytesVerified) / 2 + this.TotalBytesToSkip, this.CurrentWriteSpeed, (long)this.ExpectedTimeRemaining.TotalSeconds, this.m_sequenceIndex++, this.Status);
                    }

                    NotifyPropertyChanged();
                }
            }
        }

        private TimeSpan m_ExpectedTimeRemaining;
        public TimeSpan ExpectedTimeRemaining
        {
            get
            {
                return m_ExpectedTimeRemaining;
            }
            set
            {
                // The new value is always stored, but listeners are told only when it shrinks.
                // Example: 120 s to 90 s notifies; 90 s to 100 s stores silently, which keeps a
                // displayed countdown from jumping upward.
                var timeRemainingDecreased = (this.m_ExpectedTimeRemaining.TotalSeconds - value.TotalSeconds) > 0;

                m_ExpectedTimeRemaining = value;

                if (timeRemainingDecreased)
                {
                    NotifyPropertyChanged();
                }
            }
        }

        private JobStatus m_Status;
        public JobStatus Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                // Has no equality check. Every assignment sends a remote update and a change
                // notification, even when the status is unchanged.
                m_Status = value;

                if (m_connectEnabled) {
                    // The update sends the destination path relative to its storage root with
                    // backslashes trimmed, total bytes (to process plus skipped), done bytes
                    // (transferred plus skipped), write speed, whole seconds remaining, the next
                    // sequence number and the status.
                    ConnectController.Instance.UpdateTransfer(this.Identifier, this.DestinationNode.Storage.GetRelativePathFromRoot(this.DestinationNode.Path).Trim('\\'), this.TotalBytesToProcess + this.TotalBytesToSkip, this.CurrentBytesTransferred + this.TotalBytesToSkip, this.CurrentWriteSpeed, (long)this.ExpectedTimeRemaining.TotalSeconds, this.m_sequenceIndex++, this.Status);
                }

                NotifyPropertyChanged();

            }
        }

        /// <summary>
        /// Statistics record for the job. StartProcessing stamps Started, skips and per-file
        /// outcomes add counters, and CreateTransferLogAndEvent fills in the final fields before
        /// passing it to EventLogsProvider.
        /// </summary>
        private FileCopyInformation m_FileCopyInformation;

        private bool m_TransferLogAvailable;
        public bool TransferLogAvailable
        {
            get
            {
                return m_TransferLogAvailable;
            }
            set
            {
                if (m_TransferLogAvailable != value)
                {
                    m_TransferLogAvailable = value;
                    NotifyPropertyChanged();
                }
            }
        }


        /// <summary>
        /// Per-transfer log. Commence is called in StartProcessing, entries are added during
        /// indexing, validation and reporting, and Finish returns the written file name.
        /// </summary>
        private IExecutionLog m_IExecutionLog;
        /// <summary>
        /// Set only by CreateTransferLogAndEvent, from the value returned by m_IExecutionLog.Finish
        /// when createLog is true.
        /// </summary>
        private string m_TransferLogFileName;

        /// <summary>
        /// The transfer log this transfer wrote; empty or null when it wrote none.
        /// </summary>
        public string TransferLogFileName => m_TransferLogFileName;

        private String m_ErrorDescription;
        public String GetErrorDescription()
        {
            return m_ErrorDescription;
        }

        /// <summary>
        /// Every read and write of m_ProcessResults in this class, except the public ProcessResults
        /// view, is done while holding m_ProcessResultsLock.
        /// </summary>
        private List<IProcessResult> m_ProcessResults;
        private object m_ProcessResultsLock = new object();

        private static readonly ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Once set, it stays set. AddProcessResult then ignores later results and calls Finish on
        /// every call.
        /// </summary>
        private bool m_FatalException;
        private bool m_CanceledByUser;

        /// <summary>
        /// Each successful file result is handed to every processor in this list, in list order,
        /// inside the results lock.
        /// </summary>
        private List<ISidecarProcessor> m_SidecarProcessors;
        private object m_Lock = new object();
        /// <summary>
        /// When false, no progress or status is sent to ConnectController.
        /// </summary>
        private bool m_connectEnabled;

        /// <summary>
        /// Nothing is indexed here. ProcessList is empty and byte totals are zero until
        /// IndexDestination runs.
        /// </summary>
        public Transfer(ITransferGroup transferGroup, int index, Guid identifier, SourceNode sourceNode, DestinationNode destinationNode, string finalDestinationRoot, FileCopyInformation fileCopyInformation, IExecutionLog executionLog, List<ISidecarProcessor> sidecarProcessors, bool connectEnabled = false)
        {
            this.TransferGroup = transferGroup;
            this.Index = index;
            this.Identifier = identifier;
            this.SourceNode = sourceNode;
            this.DestinationNode = destinationNode;
            this.FinalDestinationRoot = finalDestinationRoot;

            m_FileCopyInformation = fileCopyInformation;
            m_IExecutionLog = executionLog;

            this.CreationTime = DateTime.Now;

            this.ProcessList = new Dictionary<long, string>();

            m_ProcessResults = new List<IProcessResult>();

            // Progress<T> posts each report to the synchronization context captured when this
            // constructor runs, or to the thread pool if there is none. The handlers therefore run
            // there, not on the copying thread.
            this.WriteProgress = new Progress<ByteProgress>((byteProgress) => { HandleWriteProgressUpdates(byteProgress); });
            this.VerificationProgress = new Progress<ByteProgress>((byteProgress) => { HandleVerificationProgressUpdates(byteProgress); });

            m_SidecarProcessors = sidecarProcessors;

            // These assignments run while m_connectEnabled is still false, so they send nothing to
            // ConnectController. The flag is set last, at the end of the constructor.
            this.CopyProgress = 0;
            this.ValidationProgress = 0;
            this.ProcessResultsCount = 0;

            this.Status = JobStatus.DEFAULT;

            this.ContinueWithBrokenMediaFiles = true;

            m_connectEnabled = connectEnabled;
        }

        public void OpenTransferLog()
        {
            // Opens whatever path m_TransferLogFileName holds, using the Windows default
            // application for that file type.
            FileFolderHelper.ShowFileInWindowsDefaultApplication(this.m_TransferLogFileName);

        }

        public void Pauze()
        {
            // Only changes the status. Start later accepts PAUZED and moves it back to PENDING.
            this.Status = JobStatus.PAUZED;
        }

        public void Execute(Object stateInfo)
        {
            this.TransferGroup.Execute(stateInfo);
        }

        public bool Start()
        {
            // Only DEFAULT and PAUZED become PENDING; any other status is left as it is. The
            // group's Start runs in every case, and its result is returned.
            if (CollectionHelper.In(Status, JobStatus.DEFAULT, JobStatus.PAUZED))
            {
                this.Status = JobStatus.PENDING;
            }


            return this.TransferGroup.Start();
        }

        #region INotifyPropertyChanged Implementation

        /// <summary>
        /// CallerMemberName fills propertyName with the calling property's name, so setters call
        /// this without arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        private void InvokeDeletionEvent()
        {
            if (this.ExecutionEvent != null)
            {
                this.ExecutionEvent(this, new JobDeletionEventArgs());
            }
        }

        private void InvokeExecutionEvent()
        {
            if (this.ExecutionEvent != null)
            {
                this.ExecutionEvent(this, new JobExecutionEventArgs());
            }
        }


        public void StartProcessing()
        {
            // Order matters. PROCESSING must be set before SetVerificationProgressAtStart, because
            // the ValidationProgress setter ignores values in any other status.
            this.Status = JobStatus.PROCESSING;
            // Reserves the bytes still to be written on the destination storage, so other jobs can
            // see the space as taken. Skipped bytes are not reserved because they are already
            // there.
            this.DestinationNode.ReservedNumberOfBytesOnTheStorage += TotalBytesToProcess;
            m_FileCopyInformation.Started = DateTime.Now;
            m_IExecutionLog.Commence();
            // Starts verification progress at the skipped share, since those files count as
            // already done.
            SetVerificationProgressAtStart();

        }

        private void FirePostTransferIntegrations()
        {
            // Runs only when the integration setting is enabled and its configured install
            // location names an existing file.
            if(SettingProvider.Instance.GetSetting("Foolcat").GetValue<bool>("Enabled")) {
                var foolCatFileLocation = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("InstallLocation");
                if (foolCatFileLocation != null && File.Exists(foolCatFileLocation))
                {
                    var destinations = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("Destinations");
                    // An empty Destinations pattern means every destination qualifies. Otherwise
                    // the destination path, storage root or volume name must match the pattern.
                    if (string.IsNullOrEmpty(destinations) || FileFolderHelper.MatchesSearchPattern(DestinationNode.Path, DestinationNode.Storage.RootPath, DestinationNode.Storage.VolumeName, destinations))
                    {
                        var reportLocation = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportLocation");
                        var reportName = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportName");
                        var reportDescription = SettingProvider.Instance.GetSetting("Foolcat").GetValue<string>("ReportDescription");

                        reportName = WorkFlowHelper.ReplaceVariables(reportName, SourceNode.WorkFlow, SourceNode.CalculatedLabel, SourceNode.StandardLabel, SourceNode.CreationTime);
                        reportDescription = WorkFlowHelper.ReplaceVariables(reportDescription, SourceNode.WorkFlow, SourceNode.CalculatedLabel, SourceNode.StandardLabel, SourceNode.CreationTime);

                        // The command is a custom-scheme string. Source is the final destination
                        // root, and destination is the configured report location or a "Reports"
                        // folder under the destination path. Name and description have workflow
                        // variables already replaced.
                        var command = $"foolcat://create?source={FinalDestinationRoot}&destination={(!string.IsNullOrEmpty(reportLocation)?reportLocation: Path.Combine(DestinationNode.Path, "Reports"))}&name={reportName}&description={reportDescription}";
                        m_Logger.Debug(command);
                        // Starting a process with this string asks the system to hand it to
                        // whatever handler is registered for that scheme.
                        System.Diagnostics.Process.Start(command);
                    }
                }
            }
        }

        private void SetSourceNodeStateToNotify(JobStatus status)
        {
            // CANCELED is reported as SUCCESS, the same as COMPLETED. Any status not listed leaves
            // StateToNotify unchanged.
            switch (status)
            {
                case JobStatus.COMPLETEDWITHWARNINGS:
                    this.SourceNode.StateToNotify = NodeNotifyingState.WARNINGS;
                    break;

                case JobStatus.COMPLETED:
                case JobStatus.CANCELED:
                    this.SourceNode.StateToNotify = NodeNotifyingState.SUCCESS;
                    break;

                case JobStatus.FAILED:
                    this.SourceNode.StateToNotify = NodeNotifyingState.FAILURE;
                    break;
            }
        }

        private void ValidateTransferOnDestination()
        {
            var rejectedProcessResults = new List<CopyFileResultSucces>();

            // Runs under the results lock for the whole pass, because it both reads the list and
            // rewrites entries in it.
            lock (m_ProcessResultsLock)
            {
                foreach (IProcessResult processResult in m_ProcessResults)
                {
                    if (processResult is IProcessSucces)
                    {
                        if (processResult is CopyDirectoryResultSucces)
                        {
                            string destination = (processResult as CopyDirectoryResultSucces).Destination;

                            try
                            {
                                if (!Directory.Exists(destination))
                                {
                                    m_IExecutionLog.LogMissingFolder(destination);
                                }
                            }
                            catch
                            {
                                // If the existence check throws, the folder is logged as missing
                                // too.
                                m_IExecutionLog.LogMissingFolder(destination);
                            }
                        }
                        else if (processResult is CopyFileResultSucces)
                        {

                            CopyFileResultSucces copyFileResultSucces = processResult as CopyFileResultSucces;
                            // The post-transfer status is stored on the result itself. Only
                            // MISSING, MODIFIED and REJECTED trigger an action below; any other
                            // status leaves the result as a success.
                            copyFileResultSucces.FileStatus = IOLogic.GetPostTransferFileStatus(copyFileResultSucces.Destination, copyFileResultSucces.FileInformation, copyFileResultSucces.BytesProcessed);

                            switch (copyFileResultSucces.FileStatus)
                            {
                                case PostTransferFileStatus.MISSING:
                                    m_IExecutionLog.LogMissingFile(copyFileResultSucces.Destination);
                                    break;

                                case PostTransferFileStatus.MODIFIED:
                                    m_IExecutionLog.LogModifiedFile(copyFileResultSucces.Destination);
                                    break;

                                // Rejected files are only collected here, because replacing a List
                                // element while iterating it with foreach would throw
                                // InvalidOperationException.
                                case PostTransferFileStatus.REJECTED:
                                    rejectedProcessResults.Add(copyFileResultSucces);
                                    break;
                            }
                        }
                    }
                    else if (processResult is CopyFileResultFailure)
                    {
                        CopyFileResultFailure copyFileResultFailure = processResult as CopyFileResultFailure;

                        // Destination files are always deleted for system-file, canceled and
                        // destination-path-too-long failures. Destination-exists and
                        // destination-locked failures delete them only for NORMAL or DIT transfers
                        // whose workflow has MHLType None.
                        if (copyFileResultFailure.Reason == CopyFileFailureReason.SYSTEMFILE
                            || copyFileResultFailure.Reason == CopyFileFailureReason.CANCELED
                            || copyFileResultFailure.Reason == CopyFileFailureReason.DESTINATIONPATHTOOLONG
                            || (CollectionHelper.In(this.TransferType, TransferType.NORMAL, TransferType.DIT) && (copyFileResultFailure.Reason == CopyFileFailureReason.DESTINATIONEXISTS || copyFileResultFailure.Reason == CopyFileFailureReason.DESTINATIONLOCKED) && SourceNode.WorkFlow.MHLType == MHLType.None))
                        {
                            try
                            {
                                // Delete errors are swallowed so that one undeletable file does
                                // not stop the validation pass.
                                File.Delete(copyFileResultFailure.Destination);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }


                //replace all rejected files with a failure process result
                foreach (var rejectedResult in rejectedProcessResults)
                {
                    // Keeps the result's position in the list and its hash values. FailedOnSource
                    // is false, so CreateTransferLogAndEvent logs it as a warning with hashes
                    // under the SOURCEREADERROR case.
                    var index = m_ProcessResults.IndexOf(rejectedResult);
                    m_ProcessResults.RemoveAt(index);
                    m_ProcessResults.Insert(index, new CopyFileResultFailure(rejectedResult.FileInformation, rejectedResult.Destination, rejectedResult.BytesProcessed, CopyFileFailureReason.SOURCEREADERROR, false, "Verification Failed - Inconsistent Destination checksum detected.", -1) { HashValues = rejectedResult.HashValues });
                }
            }
        }

        /// <summary>
        /// Walks sourceIndex in order. It decides which folders and files must be created on the
        /// destination, fills ProcessList with their destination paths, and records filtered and
        /// invalid entries as failures straight away. It then sets the byte totals, creates
        /// WriteSpeed and sends one remote update.
        /// </summary>
        public void IndexDestination(List<IProcess> sourceIndex, bool renameWithoutOriginalFileName)
        {
            var firstItem = true;
            var destinationRootMissing = false;
            var destinationFolderMissing = false;

            long totalBytesToProcess = 0;
            long totalBytesToSkip = 0;

            foreach (IProcess process in sourceIndex)
            {
                if (process is ProcessFolder)
                {
                    ProcessFolder source = process as ProcessFolder;

                    // The first folder met is taken as the destination root. If it is missing,
                    // every later folder and file is queued without further existence checks.
                    if (firstItem)
                    {
                        destinationRootMissing = !DestinationNode.Storage.DirectoryExists(FinalDestinationRoot + source.RelativePath);

                        // Only a missing folder is queued for creation; an existing root adds no
                        // entry.
                        if (destinationRootMissing)
                        {
                            try
                            {
                                this.ProcessList.Add(source.Index, FinalDestinationRoot + source.RelativePath);
                                source.IncrementProcessCount();
                            }
                            catch (Exception e)
                            {

                                // Dictionary.Add throws on a duplicate Index. The first path is
                                // kept, the process count is not incremented, and the clash is
                                // reported and logged instead of stopping indexing.
                                string value;
                                this.ProcessList.TryGetValue(source.Index, out value);
                                SentrySdk.CaptureException(e);
                                m_Logger.Error($"Key {source.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot}{source.RelativePath}");

                            }

                        }

                        firstItem = false;
                    }
                    else
                    {
                        // With the root missing, nothing below it can exist, so each folder is
                        // queued without a lookup.
                        if (destinationRootMissing)
                        {
                            try
                            {
                                this.ProcessList.Add(source.Index, FinalDestinationRoot + source.RelativePath);
                                source.IncrementProcessCount();
                            }
                            catch (Exception e)
                            {

                                string value;
                                this.ProcessList.TryGetValue(source.Index, out value);
                                SentrySdk.CaptureException(e);
                                m_Logger.Error($"Key {source.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot}{source.RelativePath}");

                            }
                            // Skips the per-folder check below, because the root being missing
                            // already decides it.
                            continue;
                        }
                        else
                        {
                            // This flag is overwritten at each folder. It therefore applies to the
                            // files that follow this folder in sourceIndex, up to the next folder.
                            destinationFolderMissing = !DestinationNode.Storage.DirectoryExists(FinalDestinationRoot + source.RelativePath);

                            if (destinationFolderMissing)
                            {
                                try
                                {
                                    this.ProcessList.Add(source.Index, FinalDestinationRoot + source.RelativePath);
                                    source.IncrementProcessCount();
                                }
                                catch (Exception e)
                                {
                                    string value;
                                    this.ProcessList.TryGetValue(source.Index, out value);
                                    SentrySdk.CaptureException(e);
                                    m_Logger.Error($"Key {source.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot}{source.RelativePath}");
                                }
                            }
                        }
                    }
                }
                else if (process is ProcessFile)
                {
                    ProcessFile source = process as ProcessFile;

                    var newRelativePath = FinalDestinationRoot + source.RenamedRelativePath;

                    // Zero-byte files are not written to LTFS storage. They are logged as filtered
                    // and left out of ProcessList, so no result is expected for them.
                    if (source.FileInformation.Size == 0 && DestinationNode.Storage.StorageType == StorageType.LTFS)
                    {
                        m_IExecutionLog.LogFilteredFile(source.FileInformation.FullPath, 0);
                        continue;
                    }

                    // A missing root or folder short-circuits the check, so FileExists is not
                    // called and newRelativePath stays the renamed path. Otherwise FileExists
                    // receives the path by ref, and ProcessList stores whatever value it holds
                    // after that call.
                    if (destinationRootMissing || destinationFolderMissing || DestinationNode.Storage.FileExists(source.FileInformation, renameWithoutOriginalFileName, ref newRelativePath) == false)
                    {
                        try
                        {
                            this.ProcessList.Add(source.Index, newRelativePath);
                            source.IncrementProcessCount();
                            totalBytesToProcess += source.FileInformation.Size;
                        }
                        catch (Exception e)
                        {

                            string value;
                            this.ProcessList.TryGetValue(source.Index, out value);
                            SentrySdk.CaptureException(e);
                            m_Logger.Error($"Key {source.Index} already in Dictionary with value {value}, new value: {FinalDestinationRoot}{source.RelativePath}");

                        }

                    }
                    else
                    {
                        // Existing files are counted as skipped. Their bytes still count toward
                        // every percentage as done.
                        totalBytesToSkip += source.FileInformation.Size;

                        m_IExecutionLog.LogSkippedExisting(source.FileInformation.FullPath, source.FileInformation.Hidden, newRelativePath, source.FileInformation.Size);

                        m_FileCopyInformation.ProcessingSkipped(source.FileInformation.Size);
                    }
                }
                else if (process is ProcessFilteredFile)
                {
                    // Filtered and invalid items become failure results right away, with no
                    // ProcessList entry, so they never increase the count AddProcessResult waits
                    // for.
                    lock (m_ProcessResultsLock)
                    {
                        m_ProcessResults.Add(new CopyFileResultFailure((process as ProcessFilteredFile).FileInformation, string.Empty, 0, CopyFileFailureReason.FILTEREDFILE, true, "", -1));
                    }
                }
                else if (process is ProcessFilteredFolder)
                {
                    lock (m_ProcessResultsLock)
                    {
                        m_ProcessResults.Add(new CopyDirectoryResultFailure((process as ProcessFilteredFolder).DirectoryInformation, string.Empty, CopyDirectoryFailureReason.FILTEREDFOLDER, string.Empty, -1));
                    }
                }
                else if (process is ProcessInvalidFolder)
                {
                    var processInvalid = process as ProcessInvalidFolder;

                    lock (m_ProcessResultsLock)
                    {
                        m_ProcessResults.Add(new CopyDirectoryResultFailure(null, string.Empty, CopyDirectoryFailureReason.COPYERROR, processInvalid.ErrorMessage, -1) { Source = processInvalid.Path });
                    }
                }
                else if (process is ProcessInvalidFile)
                {
                    var processInvalid = process as ProcessInvalidFile;

                    lock (m_ProcessResultsLock)
                    {
                        m_ProcessResults.Add(new CopyFileResultFailure(null, string.Empty, 0, CopyFileFailureReason.PATHTOOLONG, true, processInvalid.ErrorMessage, -1) { Source = processInvalid.Path });
                    }
                }
            }

            // These totals stay fixed for the rest of the job. WriteSpeed starts from the bytes
            // that actually have to be written.
            this.TotalBytesToProcess = totalBytesToProcess;
            this.TotalBytesToSkip = totalBytesToSkip;
            this.WriteSpeed = new ExecutionLogic.Process.Speed(totalBytesToProcess);

            if (m_connectEnabled)
            {
                ConnectController.Instance.UpdateTransfer(this.Identifier, this.DestinationNode.Storage.GetRelativePathFromRoot(this.DestinationNode.Path).Trim('\\'), this.TotalBytesToProcess + this.TotalBytesToSkip, this.CurrentBytesTransferred + this.TotalBytesToSkip, this.CurrentWriteSpeed, (long)this.ExpectedTimeRemaining.TotalSeconds, this.m_sequenceIndex++, this.Status);
            }
        }

        /// <summary>
        /// Turns every collected result into log entries and statistics, optionally marks the log
        /// as canceled and finishes it, then records the outcome with EventLogsProvider. Status is
        /// read for the log, the final state and the alert decision, so it should already hold the
        /// job's outcome when this runs.
        /// </summary>
        private void CreateTransferLogAndEvent(bool canceled = false, bool createLog = true)
        {
            lock (m_ProcessResultsLock)
            {
                foreach (CopyFileResultBase fileIndexItem in m_ProcessResults.Where(pr => pr is CopyFileResultBase))
                {
                    if (fileIndexItem is CopyFileResultSucces)
                    {
                        m_IExecutionLog.LogFileExecutionSuccess(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, false);
                        m_FileCopyInformation.ProcessingSuccess(fileIndexItem.FileInformation.Extension, fileIndexItem.BytesProcessed);
                    }
                    else if (fileIndexItem is CopyFileResultFailure)
                    {
                        CopyFileResultFailure fileIndexItemFailure = fileIndexItem as CopyFileResultFailure;

                        switch (fileIndexItemFailure.Reason)
                        {
                            // Aborted files are neither logged nor counted in the statistics.
                            case CopyFileFailureReason.ABORTED:
                                //nothing to log                            
                                break;

                            case CopyFileFailureReason.CANCELED:
                                m_IExecutionLog.LogFileExecutionWarning(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, fileIndexItemFailure.Reason, fileIndexItemFailure.Message, false);
                                break;

                            // These count as failures in the statistics. They are logged as
                            // skipped when the source failed, and as warnings with destination and
                            // hashes otherwise.
                            case CopyFileFailureReason.SOURCEREADERROR:
                            case CopyFileFailureReason.SYSTEMFILE:
                            case CopyFileFailureReason.MISSINGATTRIBUTES:
                            case CopyFileFailureReason.TRANSFERVERIFICATIONFAILED:
                            case CopyFileFailureReason.POSTTRANSFERVALIDATIONFAILED:
                                if (fileIndexItemFailure.FailedOnSource)
                                {
                                    m_IExecutionLog.LogSkipped(fileIndexItemFailure.Source, fileIndexItemFailure.FileInformation.Hidden, fileIndexItemFailure.Reason, fileIndexItemFailure.Message);
                                }
                                else
                                {
                                    m_IExecutionLog.LogFileExecutionWarning(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, fileIndexItemFailure.Reason, fileIndexItemFailure.Message, false);
                                }

                                m_FileCopyInformation.ProcessingFailure(fileIndexItemFailure.ErrorNumber, fileIndexItemFailure.FailedOnSource, true, fileIndexItemFailure.Message);

                                break;

                            // These are logged as skipped but not counted in the statistics.
                            // Hidden is passed as false, because invalid-file results created
                            // during indexing have no FileInformation.
                            case CopyFileFailureReason.SOURCEWRITEERROR:
                            case CopyFileFailureReason.EXTENDEDATTRIBUTEERROR:
                            case CopyFileFailureReason.PATHTOOLONG:


                                m_IExecutionLog.LogSkipped(fileIndexItemFailure.Source, false, fileIndexItemFailure.Reason, fileIndexItemFailure.Message);
                                break;

                            case CopyFileFailureReason.FILTEREDFILE:
                                m_IExecutionLog.LogFilteredFile(fileIndexItemFailure.Source, fileIndexItemFailure.FileInformation.Size);
                                break;

                            case CopyFileFailureReason.DESTINATIONEXISTS:
                            case CopyFileFailureReason.DESTINATIONLOCKED:

                                // DIT transfers treat a destination conflict as a warning,
                                // matching the COMPLETEDWITHWARNINGS outcome in SetJobStatus.
                                // Other transfer types log it as a failure.
                                if (TransferType == TransferType.DIT)
                                {

                                    this.m_IExecutionLog.LogFileExecutionWarning(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, fileIndexItemFailure.Reason, fileIndexItemFailure.Message, false);
                                }
                                else
                                {
                                    this.m_IExecutionLog.LogFileExecutionFailure(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, fileIndexItemFailure.Reason, fileIndexItemFailure.Message, false);
                                }

                                m_FileCopyInformation.ProcessingFailure(fileIndexItemFailure.ErrorNumber, fileIndexItemFailure.FailedOnSource, true, fileIndexItemFailure.Message);
                                break;

                            default:
                                this.m_IExecutionLog.LogFileExecutionFailure(fileIndexItem.Source, fileIndexItem.FileInformation.Hidden, fileIndexItem.FileInformation.CreationTimeUtc, fileIndexItem.FileInformation.LastWriteTimeUtc, fileIndexItem.Destination, fileIndexItem.BytesProcessed, fileIndexItem.HashValues, fileIndexItemFailure.Reason, fileIndexItemFailure.Message, false);

                                m_FileCopyInformation.ProcessingFailure(fileIndexItemFailure.ErrorNumber, fileIndexItemFailure.FailedOnSource, true, fileIndexItemFailure.Message);
                                break;
                        }
                    }
                }

                // Only failed folders are reported; successful folders produce no log entry.
                // Source is used, not DirectoryInformation, because invalid-folder results have
                // none.
                foreach (CopyDirectoryResultFailure fileIndexItemDirectory in m_ProcessResults.Where(pr => pr is CopyDirectoryResultFailure))
                {
                    if (fileIndexItemDirectory.Reason == CopyDirectoryFailureReason.FILTEREDFOLDER)
                    {
                        m_IExecutionLog.LogFilteredFolder(fileIndexItemDirectory.Source);
                    }
                    else
                    {
                        // Every non-filtered folder failure is logged with the PATHTOOLONG reason,
                        // whatever its own reason was.
                        m_IExecutionLog.LogSkipped(fileIndexItemDirectory.Source, false, CopyFileFailureReason.PATHTOOLONG, fileIndexItemDirectory.Message);
                        m_FileCopyInformation.ProcessingFailure(fileIndexItemDirectory.ErrorNumber, false, false, fileIndexItemDirectory.Message);
                    }
                }
            }

            if (canceled)
            {
                m_IExecutionLog.LogCanceled();
            }

            if (createLog)
            {
                // The returned file name becomes m_TransferLogFileName. The flag passed tells the
                // log whether the job ended canceled.
                m_TransferLogFileName = m_IExecutionLog.Finish(FinalDestinationRoot, TransferGroup.GetAscMhlScopesOnSource(), Status == JobStatus.CANCELED);
            }

            // If no log was created, the file name stays null and no log is available.
            TransferLogAvailable = !string.IsNullOrEmpty(m_TransferLogFileName);

            // The final status, remaining seconds, verification percentage and paths are copied
            // into the statistics record before it is handed on.
            m_FileCopyInformation.FinalState = Status.ToString();
            m_FileCopyInformation.SecondsRemaining = ExpectedTimeRemaining.TotalSeconds;
            m_FileCopyInformation.VerificationProgress = ValidationProgress;
            m_FileCopyInformation.DestinationPath = FinalDestinationRoot;
            m_FileCopyInformation.SourcePaths = SourceNode.Paths;
           
            EventLogsProvider.Instance.FileCopyCompleted(m_FileCopyInformation);

            // Failed jobs get no warning alert, even if the log collected warnings.
            if (Status != JobStatus.FAILED)
            {
                GetWarningLogAndShowAlert();
            }
        }

        private void GetWarningLogAndShowAlert()
        {
            int foldersNotFoundCount;
            int notFoundCount;
            int modifiedCount;

            var warningLog = m_IExecutionLog.GetWarningLog(out foldersNotFoundCount, out notFoundCount, out modifiedCount);
            if (warningLog != null)
            {
                string Caption = null;
                string text = null;

                // Caption priority: modified files, then missing files, then missing folders.
                // Example: 2 modified and 3 missing gives "Missing / Modified files detected",
                // while the text keeps only the modified-files sentence.
                if (modifiedCount > 0)
                {
                    Caption = "Modified files detected";
                    text = String.Format("Checkpoint detected {0} modified file(s) in {1}. Did you edit them?\r\n", modifiedCount, FinalDestinationRoot);
                }
                if (notFoundCount > 0)
                {
                    // The missing-files sentence is added only when no caption was set yet;
                    // otherwise only the caption is extended.
                    if (string.IsNullOrEmpty(Caption))
                    {
                        Caption = "Missing files detected";
                        text += String.Format("Checkpoint can not locate {0} file(s) in {1}. Did you move or rename them?\r\n", notFoundCount, FinalDestinationRoot);
                    }
                    else
                    {
                        Caption = "Missing / " + Caption;
                    }
                }
                // Folder counts are reported only when neither files line set a caption.
                if (foldersNotFoundCount > 0 && string.IsNullOrEmpty(Caption))
                {
                    Caption = "Missing folders detected";
                    text += String.Format("Checkpoint can not locate {0} folder(s) in {1}. Did you move or rename them?\r\n", foldersNotFoundCount, FinalDestinationRoot);
                }

                Action action = () => { FileFolderHelper.ShowFileInWindowsDefaultApplication(warningLog); };

                // The first button opens the warning log through action; the second has no action.
                Tuple<String, bool, Action, bool>[] properties = new Tuple<String, bool, Action, bool>[]
                {
                    new Tuple<String, bool, Action, bool>("No, show me...", false, action, true),
                    new Tuple<String, bool, Action, bool>("Yes, I did", true, null, true),
                };

                SFIAlertProvider.Instance.ShowAlert(this, Caption, text, properties);
            }
        }

        /// <summary>
        /// Derives the final status from the results under the results lock. Rules are checked in
        /// order and the first match wins, so reordering them changes outcomes. Every assignment to
        /// Status also sends a remote update and a notification.
        /// </summary>
        private void SetJobStatus(Exception exception)
        {
            lock (m_ProcessResultsLock)
            {
                if (exception != null)
                {
                    this.FailureReason = TransferJobFailureReason.FAULTY;
                    this.m_ErrorDescription = exception.Message;
                    this.Status = JobStatus.FAILED;
                }
                else if (!m_ProcessResults.Any(result => result is IProcessSucces))
                {
                    // No successes and an empty ProcessList means nothing had to be written (for
                    // example, every file already existed), so the job goes to WAITING instead of
                    // failing.
                    if (this.ProcessList.Count == 0)
                    {
                        this.Status = JobStatus.WAITING;
                    }
                    else if (m_ProcessResults.Where(result => result is CopyFileResultFailure).Any(result => ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.ABORTED))
                    {
                        this.Status = JobStatus.CANCELED;
                    }
                    else
                    {
                        SetErrorDescriptionAndFailureReason();

                        this.Status = JobStatus.FAILED;
                    }
                }
                else if (m_ProcessResults.All(result => result is IProcessSucces))
                {
                    this.Status = JobStatus.COMPLETED;
                }
                else if (m_ProcessResults.Where(result => result is CopyFileResultFailure).Any(result => ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.ABORTED))
                {
                    this.Status = JobStatus.CANCELED;
                }
                else if (m_ProcessResults.Any(result => (result is CopyDirectoryResultFailure) && ((CopyDirectoryResultFailure)result).Reason == CopyDirectoryFailureReason.NODESTINATIONEXISTANCECHECKER))
                {
                    SetErrorDescriptionAndFailureReason();

                    this.Status = JobStatus.FAILED;
                }
                else if (m_ProcessResults.Where(result => result is CopyFileResultFailure).Any(result => ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.DESTINATIONEXISTS || ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.DESTINATIONLOCKED))
                {
                    if (this.TransferType == TransferType.DIT)
                    {
                        this.Status = JobStatus.COMPLETEDWITHWARNINGS;
                    }
                    else
                    {
                        SetErrorDescriptionAndFailureReason();

                        this.Status = JobStatus.FAILED;
                    }
                }
                else if (m_ProcessResults.Where(result => result is CopyFileResultFailure).Any(result => ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.DESTINATIONPATHTOOLONG))
                {
                    SetErrorDescriptionAndFailureReason();

                    this.Status = JobStatus.FAILED;
                }
                else if (m_ProcessResults.Where(result => result is CopyFileResultFailure).Any(result => ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.CANCELED && ((CopyFileResultFailure)result).FailedOnSource))
                {
                    this.Status = JobStatus.COMPLETEDWITHWARNINGS;
                }
                else if (m_ProcessResults.Where(result => result is IProcessFailure).Count() == (m_ProcessResults.Where(result => (result is CopyFileResultFailure && ((CopyFileResultFailure)result).Reason == CopyFileFailureReason.FILTEREDFILE) || (result is CopyDirectoryResultFailure && ((CopyDirectoryResultFailure)result).Reason == CopyDirectoryFailureReason.FILTEREDFOLDER)).Count()))
                {
                    this.Status = JobStatus.COMPLETED;
                }
                else
                {
                    this.Status = JobStatus.COMPLETEDWITHWARNINGS;
                }
            }
        }

        /// <summary>
        /// Picks one failure reason by fixed priority: destination exists, destination locked,
        /// destination path too long, verification, post-transfer validation, any directory failure
        /// (filtered folders included), missing attributes, source read, source write. Called from
        /// SetJobStatus while m_ProcessResultsLock is held.
        /// </summary>
        private void SetErrorDescriptionAndFailureReason()
        {
            this.FailureReason = TransferJobFailureReason.UNSPECIFIED;

            IProcessResult result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.DESTINATIONEXISTS);

            if (result != null)
            {
                this.FailureReason = TransferJobFailureReason.DESTINATIONEXISTS;
            }
            else
            {
                result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.DESTINATIONLOCKED);

                if (result != null)
                {
                    this.FailureReason = TransferJobFailureReason.DESTINATIONLOCKED;
                }
                else
                {
                    result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.DESTINATIONPATHTOOLONG);

                    if (result != null)
                    {
                        this.FailureReason = TransferJobFailureReason.DESTINATIONPATHTOOLONG;
                    }
                    else
                    {
                        result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.TRANSFERVERIFICATIONFAILED);

                        if (result != null)
                        {
                            this.FailureReason = TransferJobFailureReason.VERIFICATIONFAILED;
                        }
                        else
                        {
                            result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.POSTTRANSFERVALIDATIONFAILED);

                            if (result != null)
                            {
                                this.FailureReason = TransferJobFailureReason.POSTTRANSFERVALIDATIONFAILED;
                            }
                            else
                            {
                                result = m_ProcessResults.FirstOrDefault(pr => pr is CopyDirectoryResultFailure);

                                if (result != null)
                                {
                                    this.FailureReason = TransferJobFailureReason.COPYERROR;
                                }
                                else
                                {
                                    result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.MISSINGATTRIBUTES);

                                    if (result != null)
                                    {
                                        this.FailureReason = TransferJobFailureReason.MISSINGATTRIBUTES;
                                    }
                                    else
                                    {
                                        result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.SOURCEREADERROR);

                                        if (result != null)
                                        {
                                            this.FailureReason = TransferJobFailureReason.SOURCEREADERROR;
                                        }
                                        else
                                        {
                                            result = m_ProcessResults.FirstOrDefault(pr => pr is CopyFileResultFailure && ((CopyFileResultFailure)pr).Reason == CopyFileFailureReason.SOURCEWRITEERROR);

                                            if (result != null)
                                            {
                                                this.FailureReason = TransferJobFailureReason.SOURCEWRITEERROR;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With no match, FailureReason stays UNSPECIFIED and the previous error description is
            // kept.
            if (result != null)
            {
                this.m_ErrorDescription = result.Message;
            }
        }

        /// <summary>
        /// The first write report moves a PENDING job to PROCESSING.
        /// </summary>
        private void HandleWriteProgressUpdates(ByteProgress byteProgress)
        {
            if (Status == JobStatus.PENDING)
            {
                Status = JobStatus.PROCESSING;
            }

            this.TransferProcessState = TransferProcessState.WRITING;
            this.CurrentFile = byteProgress.FileName;

            this.CurrentBytesTransferred = byteProgress.BytesProcessed;

            if (this.TotalBytesToProcess > 0)
            {
                this.WriteSpeed.UpdateSpeed(byteProgress);

                // Example: 800 bytes to process, 200 skipped, 300 transferred gives (300 + 200) /
                // (800 + 200) * 100 = 50.
                var progressPercentage = (((double)(this.CurrentBytesTransferred + this.TotalBytesToSkip) / (double)(this.TotalBytesToProcess + this.TotalBytesToSkip)) * 100);

                this.CopyProgress = Convert.ToInt32(Math.Round(progressPercentage, 0));
            }
            else
            {
                // With no bytes to write, progress follows result counts instead. Example: 3
                // results out of 4 queued items gives 75.
                var percentage = ((double)this.ProcessResultsCount / this.ProcessList.Count) * 100;

                this.CopyProgress = Convert.ToInt32(Math.Round(percentage, 0));
            }
            UpdateExpectedTimeRemaining();
        }

        private void HandleVerificationProgressUpdates(ByteProgress byteProgress)
        {
            this.TransferProcessState = TransferProcessState.VERIFYING;
            this.CurrentFile = byteProgress.FileName;

            this.CurrentBytesVerified = byteProgress.BytesProcessed;

            // Verification percentage is computed only when there are bytes to process.
            // VerificationSpeed may be null, in which case the speed update is skipped.
            if (this.TotalBytesToProcess > 0)
            {
                VerificationSpeed?.UpdateSpeed(byteProgress);

                var progressPercentage = (((double)(this.CurrentBytesVerified + this.TotalBytesToSkip) / (double)(this.TotalBytesToProcess + this.TotalBytesToSkip)) * 100);

                this.ValidationProgress = Convert.ToInt32(Math.Round(progressPercentage, 0));
            }

            UpdateExpectedTimeRemaining();
        }

        /// <summary>
        /// Example: 800 to process and 200 skipped gives 200 / 1000 * 100 = 20. When both totals
        /// are zero the value stays 0, avoiding a division by zero.
        /// </summary>
        private void SetVerificationProgressAtStart()
        {
            double progressPercentage = 0;

            if (TotalBytesToProcess + TotalBytesToSkip > 0)
            {
                progressPercentage = ((double)TotalBytesToSkip / ((double)TotalBytesToProcess + (double)TotalBytesToSkip)) * 100;
            }

            ValidationProgress = Convert.ToInt32(Math.Round(progressPercentage, 0));
        }

        /// <summary>
        /// Time remaining is the write estimate plus the verification estimate. Each part is added
        /// only if its speed object exists.
        /// </summary>
        private void UpdateExpectedTimeRemaining()
        {
            TimeSpan expectedTimeRemaining = new TimeSpan(0);

            if (WriteSpeed != null)
            {
                expectedTimeRemaining += WriteSpeed.ExpectedTimeRemaining;
            }

            if (VerificationSpeed != null)
            {
                try
                {
                    // A negative verification estimate is replaced by a write-based estimate from
                    // the write average speed.
                    if (VerificationSpeed.ExpectedTimeRemaining.TotalSeconds < 0)
                    {
                        expectedTimeRemaining += WriteSpeed.ExpectedTimeRemainingBasedOnAverageSpeed(WriteSpeed.AverageSpeed);
                    }
                    else
                    {
                        expectedTimeRemaining += VerificationSpeed.ExpectedTimeRemaining;
                    }
                }
                catch (OverflowException)
                {
                    // If adding the TimeSpans overflows, the estimate is pinned to
                    // TimeSpan.MaxValue instead of throwing.
                    expectedTimeRemaining = TimeSpan.MaxValue;
                }
            }

            ExpectedTimeRemaining = expectedTimeRemaining;
        }

        /// <summary>
        /// Records one result and may trigger completion. Results arriving after a fatal exception
        /// are dropped, but the completion check still runs.
        /// </summary>
        public void AddProcessResult(IProcessResult processResult, bool fatalException = false)
        {
            if (!m_FatalException)
            {
                lock (m_ProcessResultsLock)
                {
                    m_ProcessResults.Add(processResult);

                    if (processResult is CopyFileResultSucces)
                    {
                        // Sidecar files are created as each successful file arrives, inside the
                        // results lock.
                        CreateSidecars(processResult);
                    }


                    else if (processResult is CopyFileResultFailure && (processResult as CopyFileResultFailure).Reason.In(CopyFileFailureReason.DESTINATIONEXISTS, CopyFileFailureReason.DESTINATIONLOCKED))
                    {
                        // Destination conflicts are reported to the event log as they occur, as
                        // well as in the final report.
                        EventLogsProvider.Instance.CheckpointIssue(processResult.Source);
                    }

                    ProcessResultsCount++;
                }
            }

            // The fatal flag is combined after recording, so the result that carries it is still
            // stored.
            m_FatalException |= fatalException;

            // Fires when the counted results match the queued items, or on any call once a fatal
            // exception was seen.
            if (ProcessResultsCount == ProcessList.Count || m_FatalException)
            {
                Finish(null);
            }
        }

        /// <summary>
        /// Processors run one after another on the calling thread; an exception from one stops the
        /// rest.
        /// </summary>
        private void CreateSidecars(IProcessResult processResult)
        {
            this.m_SidecarProcessors.ForEach(scp => { scp.CreateSidecar(processResult); });
        }
    }
}
