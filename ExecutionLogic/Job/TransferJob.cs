/*
 * Copies one source to one or more destinations as a group. The constructor builds one transfer
 * per destination. Start moves the job from idle or finished to started. Execute indexes the
 * source into a process queue, checks for zero-byte media, lets each destination filter the list,
 * then hands the queue to a transfer manager and blocks until it returns. Results come back
 * through a notifying concurrent queue, whose enqueue handler routes each destination's result to
 * its running transfer and finishes that transfer once all its results are in. A private State,
 * checked under m_Lock in Start and Execute, means Execute does nothing but log unless Start
 * succeeded first; after the manager returns, any transfer left RUNNING triggers another Start and
 * Execute round.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ExecutionLogic.DataModels;
using ExecutionLogic.Logic;
using ExecutionLogic.Process;
using BrateNix;
using IBusinessLogic.Alert;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Speed;
using IBusinessLogic.Entities.Storage;
using log4net;
using Localization;
using LongPath;
using Resources.Types;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Data;
using FenleNex.Win.SharedDependencies.MHL.Interfaces;
using FenleNex.Win.SharedDependencies.MHL.Tools;
using Utilities.Collection;
using Utilities.ExtendedClasses;
using Utilities.FileSystem;
using Utilities.Formatting;
using Utilities.Guids;
using EventLogging.Interfaces;
using ExecutionLogging;
using IBusinessLogic.Entities.WorkFlow;

namespace ExecutionLogic.Job
{
    /// <summary>
    /// Groups the per-destination transfers of one source and drives their shared indexing and
    /// transfer run; the job identifier is the source node identifier.
    /// </summary>
    public class TransferJob : ITransferGroup
	{
		/// <summary>
		/// Serializes the check-and-set of m_State in Start and Execute, so only one caller leaves
		/// IDLE/FINISHED and only one caller leaves STARTED.
		/// </summary>
		private readonly object m_Lock;

		#region member variables

		/// <summary>
		/// Its token is passed to source indexing; Cancel triggers it only when every transfer is
		/// already canceled, and a requested cancellation makes indexing end the job as FINISHED.
		/// </summary>
		private CancellationTokenSource m_IndexingTokenSource;

		/// <summary>
		/// Created anew in Execute right before each manager is built, so every run gets its own
		/// token.
		/// </summary>
		private CancellationTokenSource m_TransferTokenSource;
        /// <summary>
        /// Set in ExecuteProcessQueue to a FastLaneManager for direct transfers or a
        /// MultiTrackManager otherwise; Cancel forwards to it by running-transfer position.
        /// </summary>
        private ITransferManager m_TransferManager;

        /// <summary>
        /// Holds the sorted, filtered source processes from indexing; Execute indexes again only
        /// when it is empty.
        /// </summary>
        private Queue<IProcess> m_ProcessQueue;
        /// <summary>
        /// The manager enqueues a process with one result per destination; each enqueue raises
        /// ItemEnqueued, handled by ResultQueue_ItemEnqueued.
        /// </summary>
        private NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>> m_ResultQueue;
        private State m_State;

        private DateTime m_StartedAt;
        /// <summary>
        /// Transfers still INDEXING when transferring began, in Transfers order; a position here is
        /// the destination index used by the manager, by result arrays and by fatal failures, and
        /// can differ from the position in Transfers.
        /// </summary>
        private List<ITransfer> m_RunningTransfers;
        /// <summary>
        /// Read from settings once at construction; only the default value turns on the detailed
        /// hash enforcement size.
        /// </summary>
        private HedgeMode m_HedgeMode;
        private TransferType m_TransferType;

        /// <summary>
        /// Gathers MHL data during indexing; its file hashes feed hash-type enhancement and its
        /// scopes back GetAscMhlScopesOnSource.
        /// </summary>
        private MhlController m_MhlController;
	    /// <summary>
	    /// Counts of legacy checksum types that IOLogic needs to split each result; both are set in
	    /// ExecuteProcessQueue before the manager can enqueue anything.
	    /// </summary>
	    private int m_SourceLegacychecksumCount;
	    private int m_DestinationLegacychecksumCount;

        #endregion


		#region events
	    public event PropertyChangedEventHandler PropertyChanged;
		public event JobExecutionEventHandler ExecutionEvent;
        #endregion

        #region properties 
	    public List<ITransfer> Transfers { get; private set; }

		public FileIOParameters FileCopyParameters { get; private set; }

		public DateTime CreationTime { get; private set; }

		public long TotalBytesToProcess { get; private set; }

        public Guid Identifier { get; private set;}

		public SourceNode SourceNode { get; private set; }
		#endregion

        #region Constructor
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A file that is zero bytes, not hidden, not dot-named and has one of these extensions
        /// (compared with its dot, ignoring case) raises the broken media alert.
        /// </summary>
        private static readonly string[] m_ZeroByteMediaFileExtensions = ".mxf .mov .mp4 .r3d .mts .mpeg .mpg .avi .braw .mkv .ari .m2ts .m2t .m4v .crm .cine".Split(' ');

        /// <summary>
        /// One transfer per destination, each identified by the source and destination
        /// identifiers together and copying into the destination path plus the workflow's folder
        /// format, with its own transfer log and the sidecars the workflow asks for.
        /// </summary>
        public TransferJob(SourceNode sourceNode, DestinationNode[] destinationNodes)
        {
            m_Lock = new object();
            m_State = State.IDLE;
            m_ProcessQueue = new Queue<IProcess>();
            m_IndexingTokenSource = new CancellationTokenSource();
            // The hedge mode is captured once and reused for every execution log and for the hash
            // enforcement decision.
            m_HedgeMode = SettingProvider.Instance.HedgeMode;
            m_MhlController = new MhlController();
            m_MhlController.ProgressChanged += MhlController_ProgressChanged;
            // License deactivation cancels all running transfers through DeactivatedEvent.
            LimeLM.LimeLMProvider.Instance.Deactivated += DeactivatedEvent;

            CreationTime = DateTime.Now;
            Identifier = sourceNode.Identifier;
            SourceNode = sourceNode;
            // When the workflow writes MHL, source .mhl files get excluded from copying by a
            // filter rule added before any indexing.
            if (SourceNode.WorkFlow.MHLType != MHLType.NONE)
            {
                AddIgnoreMhlFilter();
            }

            var connectEnabled = SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled");
            // Computed once for all destinations; an empty format copies straight into the
            // destination path, otherwise for example "D:\Backup" with format "Card01" becomes
            // "D:\Backup\Card01".
            var folderFormat = SourceNode.WorkFlow.GetFolderFormat(SourceNode.CalculatedLabel, SourceNode.StandardLabel, SourceNode.CreationTime, false);
            Transfers = destinationNodes.Select((destinationNode, index) =>
            {
                var finalDestinationRoot = string.IsNullOrEmpty(folderFormat) ? destinationNode.Path : Path.Combine(destinationNode.Path, folderFormat);
                return (ITransfer)new Transfer(
                    this,
                    index,
                    GuidHelper.CombineGuids(SourceNode.Identifier, destinationNode.Identifier),
                    SourceNode,
                    destinationNode,
                    finalDestinationRoot,
                    new FileCopyInformation(),
                    new ExecutionLog(SettingProvider.Instance.LicenseState, m_HedgeMode, SourceNode, destinationNode),
                    GetSidecarProcessors(destinationNode, finalDestinationRoot),
                    connectEnabled);
            }).ToList();
        }

        /// <summary>
        /// Gives an MHL sidecar processor rooted at the final destination root when the workflow
        /// creates MHL sidecars, plus a second processor built from the workflow's mapped
        /// parameters, clip review values and extensions when the destination matches any sidecar
        /// destination pattern; the list may be empty.
        /// </summary>
        private List<ISidecarProcessor> GetSidecarProcessors(DestinationNode destinationNode, string finalDestinationRoot)
        {
            var sidecarProcessors = new List<ISidecarProcessor>();
            var workFlow = SourceNode.WorkFlow;
            if (workFlow.CreateMHLSidecars)
            {
                sidecarProcessors.Add(new MHLSidecarProcessor(destinationNode.Storage.StreamProvider) { HistoryRoot = finalDestinationRoot });
            }
            // Each pattern is tested against the destination path together with the storage root
            // path and volume name.
            if (workFlow.IconikSidecarDestinations.Any(pattern => FileFolderHelper.MatchesSearchPattern(destinationNode.Path, destinationNode.Storage.RootPath, destinationNode.Storage.VolumeName, pattern)))
            {
                sidecarProcessors.Add(new IconikSidecarProcessor(
                    workFlow.MapToIconikParameters(workFlow.IconikParameters, SourceNode.CalculatedLabel, SourceNode.CreationTime, workFlow.Incrementer),
                    workFlow.ClipReviewValues,
                    workFlow.IconikSidecarExtensions));
            }
            return sidecarProcessors;
        }

        #endregion

		#region interface methods
		/// <summary>
		/// Starting this TransferJob
		/// </summary>
		/// <returns>
		/// Returns already running DataTransfer if it is already running
		///  returns this if the TransferJob was able to start</returns>
		public Boolean Start()
		{
		    // Returns false while STARTED, INDEXING, TRANSFERRING or PAUSED, so a second Start
		    // cannot restart a job in progress.
		    lock (m_Lock)
		    {
		        if (m_State == State.IDLE ||
		            m_State == State.FINISHED)
		        {
		            m_State = State.STARTED;

                    // Only under parallel or serial queuing do QUEUED transfers become RUNNING
                    // here; Execute later moves just RUNNING transfers into indexing.
                    var queueingType = SettingProvider.Instance.GetSetting("Queuing").GetValue<QueuingType>();

		            if (queueingType == QueuingType.PARALLEL_QUEUING ||
		                queueingType == QueuingType.SERIAL_QUEUING)
		            {
                        Transfers.Where(stj => stj.Status == JobStatus.QUEUED).ToList().ForEach(stj => stj.Status = JobStatus.RUNNING);
		            }
		            return true;
		        }
                return false;
		    }
		}

	    /// <summary>
	    /// index is a position in Transfers and is translated to the position in
	    /// m_RunningTransfers, because the manager numbers destinations that way; for example with
	    /// Transfers A, B, C and only B and C running, Cancel(2) cancels manager destination 1.
	    /// Indexing is stopped and the MHL controller released only when every transfer already has
	    /// CANCELED status.
	    /// </summary>
	    public void Cancel(int index)
	    {
	        if (Transfers.All(transfer => transfer.Status == JobStatus.CANCELED))
	        {
                m_IndexingTokenSource?.Cancel();
                m_MhlController.ProgressChanged -= MhlController_ProgressChanged;
                m_MhlController.Dispose();
	        }

	        if (m_RunningTransfers != null)
	        {
                // A transfer that never reached the transferring stage is absent from the list,
                // IndexOf gives -1 and the manager is not called.
                var runningTransferIndex = m_RunningTransfers.IndexOf(Transfers[index]);
                if (runningTransferIndex != -1)
                {                   
                    m_TransferManager?.Cancel(runningTransferIndex);
                }
            }
        }

        /// <summary>
        /// Soft and hard deactivation map to their own localized reasons; any other type cancels
        /// with an empty reason. Only RUNNING transfers are canceled.
        /// </summary>
        private void DeactivatedEvent(object sender, LimeLM.DeactivationEventArgs e)
        {
            var deacType = e.Deactivation;
            string transferCanceledReason = string.Empty;

            if (deacType == LimeLM.DeactivationType.Soft)
            {
                transferCanceledReason = Hedge.TransferCanceledReasonSoftDeactivation;
            }

            else if (deacType == LimeLM.DeactivationType.Hard)
            {
                transferCanceledReason = Hedge.TransferCanceledReasonHardDeactivation;

			}

			Transfers.Where(transfer => transfer.Status == JobStatus.RUNNING)
			    .ToList()
			    .ForEach(transferToCancel => transferToCancel.Cancel(transferCanceledReason));
        }
		#endregion

		#region public methods
		public async void Execute(object stateInfo)
		{
			// Only executing job jobs that are started
			var exeucteTransferJob = false;

			// Marking INDEXING inside the lock makes any concurrent Execute call find a state
			// other than STARTED, log and return.
			lock (m_Lock)
			{
				if (m_State == State.STARTED)
				{
					m_State = State.INDEXING;
					exeucteTransferJob = true;
				}
				else
					m_Logger.Debug("Transfer from '" + SourceNode.CalculatedLabel + "' is already started");
			}

			if (exeucteTransferJob)
			{
				m_StartedAt = DateTime.Now;

                // Queued or canceled transfers stay out of this run; only RUNNING ones move to
                // INDEXING.
                Transfers.Where(stj => stj.Status == JobStatus.RUNNING).ToList().ForEach(stj => stj.Status = JobStatus.INDEXING);

                // Read fresh for each run, before indexing, which uses its hash type for
                // enhancement.
                FileCopyParameters = IOLogic.GetCurrentIOParameters();

                // A queue still holding items from an earlier run is reused without indexing
                // again.
                if (m_ProcessQueue.Count == 0)
                {
                    await FillQueueAndCalculateSizeToCopy();
                }

                if (m_State != State.FINISHED) // indexing has not been canceled
                {
                    // Stop execution because of LowDiskSpace Alert
                    if (Transfers.Any(stj => stj.Status == JobStatus.CANCELED && !string.IsNullOrWhiteSpace(stj.GetErrorDescription())))
                    {
                        // The alert goes only to canceled transfers with an error that still have
                        // work and still allow broken media; transfers canceled from the broken
                        // media dialog have that flag cleared and get none.
                        foreach (Transfer transfer in Transfers.Where(stj => (stj.Status == JobStatus.CANCELED) && !string.IsNullOrWhiteSpace(stj.GetErrorDescription()) && (stj.ProcessList.Count > 0) && stj.ContinueWithBrokenMediaFiles))
                        {
	                        // Captures the current loop transfer so its alert button opens that
	                        // destination's root.
	                        void ShowDestination() => FileFolderHelper.ShowFileOrFolderInExplorer(transfer.DestinationNode.Storage.RootPath);

	                        SFIAlertProvider.Instance.ShowAlert(this,
                                "Failed to start transfer.",
                                transfer.DestinationNode.Storage.VolumeName + " (" + transfer.DestinationNode.Storage.RootPath + ") is almost full. Clear some space to continue.",
                                new[]
                                {
                                    new Tuple<string, bool, Action, bool>("Show in Explorer", false, ShowDestination, true),
                                    new Tuple<string, bool, Action, bool>("Ok", true, null, true)
                                });
                        }
                    }

                    // When every transfer was canceled with an error, the job ends here without
                    // building a manager.
                    if (Transfers.All(stj => stj.Status == JobStatus.CANCELED && !string.IsNullOrWhiteSpace(stj.GetErrorDescription())))
                    {
                        m_State = State.FINISHED;
                        return;
                    }

                    // A single queue item that is the folder of the first source path means
                    // filters removed every file, so all transfers are canceled with the
                    // all-filtered reason.
                    if (m_ProcessQueue.Count == 1 &&
                        m_ProcessQueue.Peek() is ProcessFolder &&
                        (m_ProcessQueue.Peek() as ProcessFolder).DirectoryInformation.FullPath == SourceNode.Paths[0])
                    {
                        Transfers.ForEach(stj => stj.Cancel(Hedge.TransferCanceledReasonAllFilesFiltered));
                        m_State = State.FINISHED;
                        return;
                    }

                    m_Logger.Info($"Executing Transfer from '{SourceNode.CalculatedLabel}' with {m_ProcessQueue.Count} items to {Transfers.Count} destinations.");
                    m_State = State.TRANSFERRING;

                    // Transfers canceled during indexing are left out; the order of this list
                    // fixes each destination index for the run.
                    var runningTransfers = Transfers.Where(stj => stj.Status == JobStatus.INDEXING).ToList();

                    m_RunningTransfers = new List<ITransfer>();
                    runningTransfers.ForEach(stj =>
                    {
                        stj.StartProcessing();
                        m_RunningTransfers.Add(stj);
                    });
                    m_TransferTokenSource = new CancellationTokenSource();
                    // Blocks until the manager has processed the whole queue, so the finish log
                    // below reports the full duration.
                    ExecuteProcessQueue();
                    m_Logger.Info($"Finished executing Transfer from '{SourceNode.CalculatedLabel}' to {Transfers.Count} destinations in {(DateTime.Now - m_StartedAt).ToFormattedString()} (total size was {ByteFormatting.FormatAsExplorerFileSize(TotalBytesToProcess)})");
                }
			}
		}

		public HashSet<string> GetAscMhlScopesOnSource()
		{
			// Returns an empty set while the MHL controller has no scopes.
			return m_MhlController.Scopes ?? new HashSet<string>();
		}

		#endregion

		#region private Methods
		/// <summary>
		/// Chooses a transfer type, builds per-destination and source read information, creates the
		/// matching manager, runs it synchronously, finishes the running transfers and starts
		/// another round if any transfer is RUNNING afterwards.
		/// </summary>
		private void ExecuteProcessQueue()
		{
            // if one destination is on cloud only SFC transfer type2 is allowed

		    bool cloudDestination = m_RunningTransfers.Any(transfer => transfer.DestinationNode.Storage.StorageType == StorageType.CLOUD);

            // No checkpoints
            if (!SourceNode.WorkFlow.CheckpointEnabled)
		    {
		        m_TransferType = TransferType.DIRECT_TRANSFER;
		    }
            // Checkpoints with post or final copy creation
		    else if (SourceNode.WorkFlow.CheckpointMode == CheckpointMode.CHECKPOINT)
		    {
		        m_TransferType = TransferType.CHECKPOINT_TRANSFER;
		    }
            // Checkpoints with pre copy creation and parallel transfers or cloud destinations
            else if (m_RunningTransfers.Count > 1 || cloudDestination)
		    {
		        m_TransferType = TransferType.SFC_TRANSFER_2;
		    }
            // Checkpoints with pre copy creation and just one transfer
            else
            {
                m_TransferType = TransferType.SFC_TRANSFER_1;
            }

		    // DESTINATION

		    List<DestinationTransferInformation> destinationTransferInformation = new List<DestinationTransferInformation>();

		    List<HashTypeEnum> legacyChecksums;
		    int destinationIndex = 0;
		    foreach (Transfer transfer in m_RunningTransfers)
		    {
		        // -1 means no detailed hash enforcement for this destination.
		        long detailedHashEnforcementSize = -1;

		        if (m_HedgeMode == default(HedgeMode))
		        {
		            // One gibibyte minus bytes this destination skips, floored at zero: skipping
		            // 256 MiB leaves 768 MiB, skipping 2 GiB gives 0.
		            detailedHashEnforcementSize = System.Math.Max(Const.OneGibibyte - transfer.TotalBytesToSkip, 0);
		        }
		        transfer.TransferType = m_TransferType;
                // Destinations get the workflow's legacy checksums only for ASC MHL v2 workflows;
                // the value is the same for every destination, so the count stored below fits them
                // all.
                legacyChecksums = SourceNode.WorkFlow.MHLType == MHLType.ASC_MHL_V2
            ? SourceNode.WorkFlow.LegacyChecksums
			: new List<HashTypeEnum>();

                m_DestinationLegacychecksumCount = legacyChecksums.Count;

		        destinationTransferInformation.Add(new DestinationTransferInformation(
					transfer.ProcessList, 
					transfer.TotalBytesToProcess,
					detailedHashEnforcementSize,
					transfer.DestinationNode.Storage,
					transfer.WriteProgress,
					transfer.VerificationProgress,
					legacyChecksums,
					destinationIndex++,
					transfer.SourceNode.WorkFlow.SortIntoFoldersIsUsed));
		    }

		    // SOURCE
		    List<HashTypeEnum> source_legacychecksums;

		    // The source computes legacy checksums unless the workflow writes MHL and no
		    // destination is an archive server.
		    if (SourceNode.WorkFlow.MHLType != MHLType.NONE &&
		        !m_RunningTransfers.Any(transfer => transfer.DestinationNode.Storage.StorageType == StorageType.ARCHIVE_SERVER))
		    {
		        source_legacychecksums = new List<HashTypeEnum>();
            }
		    else
		    {
		        source_legacychecksums = SourceNode.WorkFlow.LegacyChecksums;
		    }

		    legacyChecksums = source_legacychecksums;

            m_SourceLegacychecksumCount = legacyChecksums.Count;

		    var sourceReadInformation = new SourceReadInformation(
		        m_ProcessQueue,
		        TotalBytesToProcess,
		        SourceNode.Storage,
		        legacyChecksums, null);

		    // A fresh result queue per run, passed by reference to the manager that fills it.
		    m_ResultQueue = new NotifyingConcurrentQueue<Tuple<IProcess, IThreadProcessResult[]>>();

            if (m_TransferType == TransferType.DIRECT_TRANSFER)
            {
                // Direct transfers pass whether there is no cloud destination to the buffer size
                // rules.
                m_TransferManager = new FastLaneManager(sourceReadInformation,
                    destinationTransferInformation,
                    m_TransferTokenSource,
                    FileCopyParameters,
                    IOLogic.GetBufferSizeRules(!cloudDestination),
                    ref m_ResultQueue);
            }
            else
            {
                // Checkpoint modes track verification speed against each transfer's byte total.
                m_RunningTransfers.ForEach(transfer =>
                {
                    transfer.VerificationSpeed = new Speed(transfer.TotalBytesToProcess);
                });
                m_TransferManager = new MultiTrackManager(sourceReadInformation,
                    destinationTransferInformation,
                    m_TransferTokenSource,
                    FileCopyParameters,
                    IOLogic.GetBufferSizeRules(false),
                    ref m_ResultQueue, m_TransferType);
            }

            // Both handlers are attached before Execute so no failure or result raised during the
            // run is missed.
            m_TransferManager.FatalExceptionOnProcessor += FatalExceptionOnWriteProcessor;

		    m_ResultQueue.ItemEnqueued += ResultQueue_ItemEnqueued;

		    m_TransferManager.Execute();

            // FINISHED is set before the rerun check so the Start call below is accepted.
            m_State = State.FINISHED;

		    // Each running transfer is finished with no exception on a worker task;
		    // Parallel.ForEach returns once each lambda reaches its await, so finishing can still
		    // be underway when the check below runs.
		    Parallel.ForEach(m_RunningTransfers, async transfer => { await Task.Run(() => transfer.Finish(null)); });

            // A transfer found RUNNING after this run leads to a new Start and Execute round,
            // which moves it into indexing again.
            if (Transfers.Any(transfer => transfer.Status == JobStatus.RUNNING))
            {
                Start();
                Execute(null);
            }
        }

        /// <summary>
        /// index is the manager's destination index, a position in m_RunningTransfers; the failure
        /// is recorded with the flag set, that transfer finished at once, and listeners notified.
        /// </summary>
        private void FatalExceptionOnWriteProcessor(object sender, int index, IProcessFailure failure)
        {
            m_RunningTransfers[index].AddProcessResult(failure, true);
            m_RunningTransfers[index].Finish(null);
            InvokeExecutionEvent();
        }

        /// <summary>
        /// Each notification dequeues one item and splits it into per-destination results using the
        /// write-hashing setting and both legacy checksum counts.
        /// </summary>
        private void ResultQueue_ItemEnqueued(object sender)
        {
            bool invokeExecutionEvent = false;

            if (m_ResultQueue.TryDequeue(out var result))
            {
                var processResults = IOLogic.ProcessIThreadProcessResults(result, FileCopyParameters.UseWriteHashing, m_SourceLegacychecksumCount, m_DestinationLegacychecksumCount);

                for (int destinationIndex = 0; destinationIndex < m_RunningTransfers.Count; destinationIndex++)
                {
                    // A null entry means this item has no result for that destination.
                    if(processResults[destinationIndex] == null)
                        continue;

                    m_RunningTransfers[destinationIndex].AddProcessResult(processResults[destinationIndex], false);

                    // A transfer finishes on its last expected result, for example the 40th result
                    // of a 40-item process list.
                    if (m_RunningTransfers[destinationIndex].ProcessList.Count == m_RunningTransfers[destinationIndex].ProcessResultsCount)
                    {
                        m_RunningTransfers[destinationIndex].Finish(null);
                        invokeExecutionEvent = true;
                    }
                }
            }

            if (invokeExecutionEvent)
            {
                // The job becomes FINISHED only when every transfer in Transfers, not just the
                // running ones, is verified or canceled; the event fires whenever any transfer
                // finished.
                if(Transfers.All(stj => stj.Status == JobStatus.VERIFIED || stj.Status == JobStatus.CANCELED))
                {
                    m_State = State.FINISHED;
                }

                InvokeExecutionEvent();
            }
		}
		#endregion

		#region private methods

		/// <summary>
		/// Indexes the source on a worker thread, then narrows the list per destination and
		/// replaces m_ProcessQueue; on cancellation it sets FINISHED, and after an exception every
		/// transfer is finished with that error.
		/// </summary>
		private async Task FillQueueAndCalculateSizeToCopy()
		{
            ProcessListWithSize listWithSize = null;

			try
			{
	            m_Logger.Info("Started indexing of " + (SourceNode.Paths.Length > 1 ? $"{SourceNode.Paths.Length} items in " : "" ) + SourceNode.CommonPath);

                listWithSize = await Task.Run(() => IOLogic.BuildFileAndFolderQueue(SourceNode, m_IndexingTokenSource.Token, m_MhlController));

                // MHL data read during indexing is finalized only when indexing ran to completion.
                if (!m_IndexingTokenSource.IsCancellationRequested)
				{
					m_MhlController.FinalizeMhlProcessing();
				}
			}
			catch (Exception e)
			{
				m_Logger.Debug("Exception during indexing of " + (SourceNode.Paths.Length > 1 ? $"{SourceNode.Paths.Length} items in " : "") + SourceNode.CommonPath);
				// Passes the inner exception to Finish, or the exception itself when it has none.
				Transfers.ForEach(stj => stj.Finish(e.InnerException ?? e));
			}

            // A cancellation request wins even when a list was built; a null list after an
            // exception leaves the queue unchanged.
            if (m_IndexingTokenSource.IsCancellationRequested)
            {
                m_State = State.FINISHED;
            }
            else if(listWithSize != null)
            {
                // The job total comes from the full source list, before any destination drops
                // items.
                TotalBytesToProcess = listWithSize.TotalSizeToProcess;

                // Existing hash types are merged into the list only with checkpoints on and at
                // least one file hash found in source MHL data.
                var doFileEnhancement = SourceNode.WorkFlow.CheckpointEnabled && m_MhlController.FileHashes.Count > 0;

                if (doFileEnhancement)
                {
				    IOLogic.EnhanceProcessListWithExistingHashTypes(m_MhlController.FileHashes, listWithSize.ProcessList, FileCopyParameters.HashType);
                }

                // May block this indexing task until the user or an auto-continue timeout answers
                // the broken media dialog.
                ProcessZeroByteMediaFiles(listWithSize);

				// Each transfer builds its own process list from the shared list, in parallel.
				IndexDestinations(listWithSize.ProcessList);

                if (Transfers.Any(stj => stj.ProcessList.Count != listWithSize.ProcessList.Count && stj.Status != JobStatus.CANCELED))
                {
                    // A transfer left with nothing to copy is shown as fully copied and validated
                    // and canceled as already transferred.
                    Transfers.Where(stj => stj.ProcessList.Count == 0).ToList().ForEach(stj =>
                    {
                        stj.CopyProgress = 100;
                        stj.ValidationProgress = 100;
                        stj.Cancel(Hedge.TransferCanceledReasonAlreadyTransferred);
                    });

                    // List contains files that are in the destination, but with lwoer hash type
                    listWithSize.ProcessList = listWithSize.ProcessList.Where(process => (process is ProcessFile && ((process as ProcessFile).ProcessCount > 0)) || (process is ProcessFolder && (process as ProcessFolder).ProcessCount > 0)).ToList();

                    // After dropping items whose ProcessCount is zero, meaning no destination
                    // needs them, the list is sorted again with IOLogic.CompareProcesses.
                    listWithSize.ProcessList.Sort(IOLogic.CompareProcesses);
                }

                // Any transfer not yet canceled whose bytes exceed its destination's available
                // space is canceled with the reason "does not fit".
                Transfers.Where(stj => stj.TotalBytesToProcess > stj.DestinationNode.Storage.BytesAvailable && stj.Status != JobStatus.CANCELED).ToList().ForEach(stj => stj.Cancel("does not fit"));

                m_ProcessQueue = new Queue<IProcess>(listWithSize.ProcessList);
			}
		}

        /// <summary>
        /// Blocks the calling thread on a wait handle until a dialog action or the auto-continue
        /// callback sets it; the choice only changes transfer statuses and the logged action, not
        /// the process list.
        /// </summary>
        private void ProcessZeroByteMediaFiles(ProcessListWithSize listWithSize)
        {
            // Check list for zero byte media files
            List<ProcessFile> processFilesZeroByte = listWithSize.ProcessList.Where(process =>
                    process is ProcessFile &&
                    (process as ProcessFile).FileInformation.Size == 0 &&
                    !(process as ProcessFile).FileInformation.Hidden &&
                    !(process as ProcessFile).FileInformation.Name.StartsWith(".")).Cast<ProcessFile>()
                .ToList();

			List<ProcessFile> zeroByteMediaFiles =
				processFilesZeroByte.Where(file => m_ZeroByteMediaFileExtensions.Any(extension => file.FileInformation.Extension.Equals(extension, StringComparison.InvariantCultureIgnoreCase))).ToList();
            
			// Show broken media alert for zero byte media files in process list
			if (zeroByteMediaFiles.Count > 0)
			{
				ManualResetEvent waitHandle = new ManualResetEvent(false);
				var count = 0;
				void ShowFileFilter()
				{
					FileFolderHelper.ShowFileOrFolderInExplorer(zeroByteMediaFiles.ElementAt(count).FileInformation.FullPath);
					// Each press shows the next file and wraps to the first: with three files,
					// presses show index 0, 1, 2, then 0.
					count = zeroByteMediaFiles.Count > count + 1 ? count + 1 : 0;
				}

				string logAction = String.Empty;

				// Cancels every transfer and clears ContinueWithBrokenMediaFiles, so Execute later
				// shows no disk-space alert for them.
				void CancelTransfer()
				{
					Transfers.ForEach(stj =>
					{
						stj.Cancel(Hedge.TransferCanceledReasonZeroBytesMediaDetected);
						stj.ContinueWithBrokenMediaFiles = false;
					});
					ContinueExecution("Canceled");
				}

			    void ContinueExecution(string changeAction = "Continued")
			    {
			        // The action is stored before releasing the wait handle so the log line after
			        // WaitOne sees it.
			        logAction = changeAction;
			        waitHandle.Set();
			    }

			    // The timeout callback continues the transfer and logs it as "Auto-Continued".
			    void AutomaticCancelTransfer() => ContinueExecution("Auto-Continued"); 
				void ContinueFileTransfer() => ContinueExecution();

				Tuple<string, bool, Action, bool>[] options =
				{
					new Tuple<string, bool, Action, bool>(Hedge.BrokenMediaAlertButtonShowInExplorer, false, ShowFileFilter, false),
					new Tuple<string, bool, Action, bool>(Hedge.BrokenMediaAlertButtonCancelTransfer, false, CancelTransfer, true),
					new Tuple<string, bool, Action, bool>(Hedge.BrokenMediaAlertButtonContinueAnyway, false, ContinueFileTransfer, true)
				};

				// Several files get the counted description, a single file the one-clip text.
				string description = zeroByteMediaFiles.Count > 1 ? 
					string.Format(Hedge.BrokenMediaAlertDescriptionManyClips, zeroByteMediaFiles.Count, SourceNode.DisplayLabel) : 
					string.Format(Hedge.BrokenMediaAlertDescriptionOneClip, SourceNode.DisplayLabel);
				// With auto-continue enabled, the dialog also gets a timeout value and the
				// callback that continues on its own.
				if (SettingProvider.Instance.GetSetting("BrokenMediaAlertAutoContinueEnabled").GetValue<Boolean>())
					SFIAlertProvider.Instance.ShowAlertDialog(this, Hedge.BrokenMediaAlertTitle,
						description, options, 20000, AutomaticCancelTransfer);
				else
					SFIAlertProvider.Instance.ShowAlertDialog(this, Hedge.BrokenMediaAlertTitle, description, options);

				waitHandle.WaitOne();

				m_Logger.Info(
					$"Broken media detected: Action = {logAction}, Amount = {zeroByteMediaFiles.Count}, SourceName = {SourceNode.DisplayLabel} ");
			}
        }

		/// <summary>
		/// Subscribed in the constructor and removed in Cancel; it has no body.
		/// </summary>
		private void MhlController_ProgressChanged(object Sender, int TotalManifests, string Manifest, int FileCount, string Error, bool Finished)
		{
		}

		private void IndexDestinations(List<IProcess> processList)
		{
			Parallel.ForEach(Transfers,
				transfer =>
				{
					// The second argument is true exactly when the workflow's rename pattern does
					// not contain the original file name.
					transfer.IndexDestination(processList, !SourceNode.WorkFlow.OriginalFileNameInRenamePattern);
				}
			);
		}


		private void InvokeExecutionEvent()
		{
			// Raised with empty arguments after any transfer finishes or fails fatally.
			ExecutionEvent?.Invoke(this, new JobExecutionEventArgs());
		}
		#endregion

        #region Filter Management
        /// <summary>
        /// Adds a DOES_NOT_END_WITH ".mhl" rule when there is no extension rule; when extension
        /// rules exist but none lists ".mhl" (ignoring case), appends ".mhl" to the first extension
        /// rule, whatever its comparison type. It replaces the workflow's filter rules in place.
        /// </summary>
        private void AddIgnoreMhlFilter()
        {
            if (!SourceNode.WorkFlow.FilterRules.Any(fr => fr is FilterRuleExtension))
            {
                SourceNode.WorkFlow.FilterRules = SourceNode.WorkFlow.FilterRules.Concat(Enumerable.Repeat(new FilterRuleExtension { ComparisonType = FilterRuleComparisonType.DOES_NOT_END_WITH, Extensions = new[] { ".mhl" } }, 1)).ToArray();
            }
            else if (!SourceNode.WorkFlow.FilterRules.Any(fr => (fr is FilterRuleExtension) && (fr as FilterRuleExtension).Extensions.Any(ext => ext.Equals(".mhl", StringComparison.InvariantCultureIgnoreCase))))
            {
                (SourceNode.WorkFlow.FilterRules.First(fr => fr is FilterRuleExtension) as FilterRuleExtension).Extensions = (SourceNode.WorkFlow.FilterRules.First(fr => fr is FilterRuleExtension) as FilterRuleExtension).Extensions.Concat(new[] { ".mhl" }).ToArray();
            }
        }
        #endregion

		/// <summary>
		/// Job lifecycle: IDLE to STARTED by Start, INDEXING and TRANSFERRING in Execute, FINISHED
		/// at the end, and Start accepts FINISHED again for another round.
		/// </summary>
		private enum State
		{
			IDLE,
			STARTED,
			INDEXING,
			TRANSFERRING,
			PAUSED,
			FINISHED
		}
	}
}
