/*
 * Acts as the single engine that tracks attached storage, sorts it into unused, source and
 * destination node lists, and schedules the copy, verification and repair jobs that run between
 * them. Local drives and mapped network shares reach AddNewOrUpdateDrive from LoadDrives and from
 * the drive detector events; S3 buckets reach ConnectedStorage through UpdateS3Buckets. Each new
 * drive becomes a Node placed in Unused, Sources or Destinations by auto-mapping and settings, and
 * user drags go through IsDropAllowed and HandleDroppedNode. Sources waiting to be copied queue in
 * TransferReviews, and Transfer turns the first of them plus the destinations into a Plan in
 * m_ActivePlans. StartJobs then starts waiting jobs by queuing rules and storage state, and every
 * job event re-enters StartJobs. Code that touches m_ActivePlans locks on the list itself, and
 * changes to ConnectedStorage are made under m_DrivesLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IBusinessLogic.Entities.Node;
using EventLogging;
using EventLogging.Interfaces;
using ExecutionLogic.Plan;
using BrateNix;
using IBusinessLogic.Engine;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Storage;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Exceptions;
using LimeLM;
using LongPath;
using log4net;
using Localization;
using MediaEngine;
using RalleLor;
using Resources.Types;
using FenleNex.Win.SharedDependencies.Connect;
using FenleNex.Win.SharedDependencies.S3Controller.Client;
using Utilities.Collection;
using Utilities.Credentials;
using Utilities.ExtendedClasses;
using Utilities.FileSystem;
using Utilities.Guids;
using Utilities.Hardware;
using Utilities.Helpers;
using Utilities.OperatingSystem;
using Newtonsoft.Json;

namespace BusinessLogic.Engine
{
	public partial class SFIEngineProvider : ISFIEngine, INotifyPropertyChanged
    {
        #region Fields
        private static readonly ILog m_Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing field for Instance, filled on the first read of that property by calling the
        /// protected constructor.
        /// </summary>
        private static SFIEngineProvider m_SFIEngineProvider = null;
		/// <summary>
		/// Lock taken around changes to ConnectedStorage by ProcessDriveStates,
		/// AddNewOrUpdateDrive, LoadDrives, the drive removal handler and the bucket add and remove
		/// code. When it is needed together with m_DriveLock it is taken first.
		/// </summary>
		private readonly object m_DrivesLock = new object();
		/// <summary>
		/// Taken only inside AddNewOrUpdateDrive and always after m_DrivesLock, so both locks are
		/// acquired in one fixed order there.
		/// </summary>
		private readonly object m_DriveLock = new object();
        /// <summary>
        /// Static monitor entered by the drive removal handler around dispatching the removal work;
        /// it is pulsed before it is released.
        /// </summary>
        private static readonly object m_DriveRemovedLock = new object();
        /// <summary>
        /// Backing value for NewTransfersCount; TransferPossible is derived from it whenever it
        /// changes.
        /// </summary>
        private int m_NewTransfersCount;
        private bool m_TransferPossible;

        /// <summary>
        /// Holds the summary state that SetEngineState derives from job statuses across every
        /// active plan.
        /// </summary>
        private EngineState m_EngineState;
        /// <summary>
        /// Every plan created by Transfer is added here. Each read or write locks the list object
        /// itself, and most readers copy the jobs out with ToList so they can be used after the
        /// lock is released.
        /// </summary>
        private List<IPlan> m_ActivePlans;

        /// <summary>
        /// Source paths already rewritten onto a drive letter that was just mapped to a network
        /// share. AddNewOrUpdateDrive consumes and removes the entries whose prefix matches a new
        /// drive's root, and then places that drive in Sources.
        /// </summary>
        private List<string> m_AutoMappedSourcePaths;
        /// <summary>
        /// Destination counterpart of m_AutoMappedSourcePaths, consumed the same way to place a
        /// newly mapped drive in Destinations.
        /// </summary>
        private List<string> m_AutoMappedDestinationPaths;
        /// <summary>
        /// Storage states from the previous StartJobs run, keyed by storage identifier. StartJobs
        /// compares them with a fresh snapshot to send disk state events. The field is null until
        /// the first run.
        /// </summary>
        private Dictionary<string, StorageProcessingState> m_CurrentStorageStates;
        /// <summary>
        /// Every storage the engine knows about: local drives, hidden drives and S3 buckets. Nodes
        /// refer to entries here, and the scheduling code looks storage up in it by RootPath or
        /// Identifier.
        /// </summary>
        public List<IStorage> ConnectedStorage;
        private bool m_DrivesLoaded = false;
        /// <summary>
        /// Drive detector whose added, changed and removed events feed this class.
        /// StartDriveDetectorThread replaces it, detaching the handlers from the old instance and
        /// disposing it first.
        /// </summary>
        private DriveDetectorThread m_DriveDetectorThread;

		/// <summary>
		/// Called synchronously by AddToClipReviewWhenMediaEgineInstalled when the media engine is
		/// missing. The install flag is read again right after the call, so an installer that
		/// finishes before returning lets the clip review go ahead.
		/// </summary>
		public Action InstallMediaEngineDelegate;
		
		/// <summary>
		/// Lazy singleton accessor: the first read constructs the engine, and that runs the license
		/// subscription and the optional Connect client setup in the constructor.
		/// </summary>
		public static SFIEngineProvider Instance
		{
			get { return m_SFIEngineProvider ?? (m_SFIEngineProvider = new SFIEngineProvider()); }
		}

		/// <summary>
		/// Sets up empty collections and event wiring. No drives are read here; LoadDrives has to
		/// be called for ConnectedStorage and the node lists to fill.
		/// </summary>
		protected SFIEngineProvider()
		{
            EngineState = EngineState.Idle;
            ConnectedStorage = new List<IStorage>();

            // A license or trial change re-runs UpdateS3Buckets, which removes every bucket when
            // the license is suspended or failed and not Pro, and otherwise re-reads the
            // configured buckets.
            LimeLMProvider.Instance.LicenseOrTrialChangedEvent += new EventHandler(LimeLMProvider_LicenseOrTrialChangedEvent);        
            // The Connect client is created only when the Connect setting is enabled; it gets the
            // client name, the hardware GUID, the product key and the release type from settings
            // and the license.
            if (SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled"))
            {
                ConnectController.Instance.CreateClient("Hedge",
                                                     SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ClientName"),
                                                     SystemInformation.GetHardWareInformation().Guid,
                                                     LimeLMProvider.Instance.LicenseInformation.ProductKey,
                                                     SettingProvider.Instance.GetSetting("Connect").GetValue<string>("ReleaseType"));
            }

            // Every collection has to exist before the CollectionChanged handlers below are
            // attached and before any drive is added.
            Unused = new AsyncObservableCollection<Node>();
            Destinations = new AsyncObservableCollection<Node>();
            Sources = new AsyncObservableCollection<Node>();
            HiddenDisks = new AsyncObservableCollection<Drive>();
            VisibleDisks = new AsyncObservableCollection<Drive>();
            Transfers = new AsyncObservableCollection<ITransfer>();
            TransferReviews = new AsyncObservableCollection<Node>();
            ClipReviews = new AsyncObservableCollection<Node>();
            m_ActivePlans = new List<IPlan>();

            m_AutoMappedSourcePaths = new List<string>();
            m_AutoMappedDestinationPaths = new List<string>();

            Creation = DateTime.Now;
            TransfersInInstanceCount = 0;

            // Changes to Destinations or TransferReviews recompute NewTransfersCount and
            // TransferPossible, so the start state follows the node lists without explicit calls.
            Destinations.CollectionChanged += DestinationList_CollectionChanged;
            Sources.CollectionChanged += SourceList_CollectionChanged;
            TransferReviews.CollectionChanged += TransferReviews_CollectionChanged;

            SuppressWarning.SuppressWindowsErrorReportingDialog();
		}

        /// <summary>
        /// Invoked on license changes. The task returned by UpdateS3Buckets is not awaited; that
        /// method contains no await, so it finishes before this handler returns.
        /// </summary>
        private void LimeLMProvider_LicenseOrTrialChangedEvent(object sender, EventArgs e)
        {
            UpdateS3Buckets();
        }
        #endregion

        public event UserAlertEventHandler UserAlertEvent;
        /// <summary>
        /// Raises UserAlertEvent when it has subscribers. Each button tuple holds a caption, a flag
        /// and the action to run, and alertOptOut pairs a flag with the action that stores the
        /// opt-out.
        /// </summary>
        private void OnUserAlertEvent(string alertTitle, string alertDescription, Tuple<string, bool, Action>[] buttons = null, Tuple<bool, Action> alertOptOut = null)
        {
            if (UserAlertEvent != null) UserAlertEvent(this, alertTitle, alertDescription, buttons, alertOptOut);
        }

        #region INotifyPropertyChanged implementation
		
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property name; the setters in this class still
        /// pass their names explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Public properties

        public DateTime Creation { get; private set; } // DateTime stamp                               
        public int TransfersInInstanceCount { get; private set; }
        /// <summary>
        /// Set to Transfers.Count just before Transfer appends the jobs of a new plan, so it marks
        /// the index of the first job from the latest Transfer call.
        /// </summary>
        public int FirstNewTransferIndex { get; private set; }
        /// <summary>
        /// Set to 0 when a job is deleted, and reset through SetFirstActiveTransferIndex when a
        /// transfer reports an event.
        /// </summary>
        public int FirstActiveTransferIndex { get; private set; }

        public AsyncObservableCollection<Node> Unused { get; private set; }
        public AsyncObservableCollection<Node> Sources { get; private set; }
        public AsyncObservableCollection<Node> Destinations { get; private set; }
        public AsyncObservableCollection<Drive> VisibleDisks { get; private set; }
        public AsyncObservableCollection<Drive> HiddenDisks { get; private set; }
        public AsyncObservableCollection<ITransfer> Transfers { get; private set; }
        public AsyncObservableCollection<Node> TransferReviews { get; private set; }
        public AsyncObservableCollection<Node> ClipReviews { get; private set; }        

        #region TransferReviews handling
        private void SourceList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Adding or removing a destination changes how many source and destination pairs still
        /// lack a job, so the count is recomputed.
        /// </summary>
        private void DestinationList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {            
            SetTransferPossibleAndNewTransfersCount();
        }

        /// <summary>
        /// TransferReviews[0] is the source that the count is based on, so any change to this queue
        /// recomputes the count.
        /// </summary>
        private void TransferReviews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {            
            SetTransferPossibleAndNewTransfersCount();
        }
        #endregion

        /// <summary>
        /// The value is the number of destinations that do not yet have a job for the first queued
        /// source. It is written only by SetTransferPossibleAndNewTransfersCount, and the setter
        /// keeps TransferPossible true exactly when the value is nonzero. For example, 2 makes
        /// TransferPossible true and 0 makes it false; assigning the current value again raises no
        /// notification.
        /// </summary>
        public int NewTransfersCount {
            get { return m_NewTransfersCount; }
            private set
            {
                if (value != m_NewTransfersCount)
                {
                    m_NewTransfersCount = value;

                    //If newTransfersCount is 0, transfer is not possible. 
                    TransferPossible = NewTransfersCount == 0 ? false : true;

                    NotifyPropertyChanged("NewTransfersCount");
                }
            }
        }
        
 		/// <summary>
 		/// Public setter that notifies only on a real change. LoadDrives sets it to false when it
 		/// is called and to true only after the scan, the detector start and the bucket update have
 		/// finished.
 		/// </summary>
 		public bool DrivesLoaded
		{
			get { return m_DrivesLoaded; }
			set
			{
				if (m_DrivesLoaded != value)
				{
					m_DrivesLoaded = value;

					NotifyPropertyChanged("DrivesLoaded");
				}
			}
		}

        public bool TransferPossible
        {
            get { return m_TransferPossible; }
            private set
            {
                if (value != m_TransferPossible)
                {
                    m_TransferPossible = value;
                    NotifyPropertyChanged("TransferPossible");
                }
            }
        }

        public EngineState EngineState
        {
            get { return m_EngineState; }
            private set
            {
                if (value != m_EngineState)
                {
                    m_EngineState = value;

                    NotifyPropertyChanged("EngineState");
                }
            }
        }

        /// <summary>
        /// Picks one state for the whole engine by priority: any executing job gives Transfer,
        /// otherwise any verifying job gives Verify, otherwise any repairing job gives Repair, and
        /// otherwise Idle. For example, one plan with a verifying job and another with an executing
        /// job gives Transfer. The value is worked out under the plan lock, and the property is set
        /// after the lock is released so change handlers do not run while it is held.
        /// </summary>
        private void SetEngineState()
        {
            EngineState newState = EngineState.Idle;
            lock (m_ActivePlans)
            {
                if (m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Status == JobStatus.Executing)))
                    newState = EngineState.Transfer;
                else if (m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Status == JobStatus.Verifying)))
                    newState = EngineState.Verify;
                else if (m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Status == JobStatus.Repairing)))
                    newState = EngineState.Repair;
            }
            EngineState = newState;
        }

        /// <summary>
        /// True when any transfer or repair job is waiting, waiting for start, paused, executing or
        /// waiting for a clip. Jobs in Hashing or Verifying status do not count.
        /// </summary>
        public bool TransfersOrRepairsInProgressOrWaiting
        {
			get
			{
				lock (m_ActivePlans)
				{
					return m_ActivePlans.Any(plan => plan.Jobs.Any(job => (job is ITransfer || job is IRepairJob) &&
																		   (job.Status == JobStatus.Waiting ||
																			job.Status == JobStatus.WaitingForStart ||
																			job.Status == JobStatus.Pauzed ||
																			job.Status == JobStatus.Executing ||                                                               
                                                                            job.Status == JobStatus.WaitingForClip)));
				}
            }
        }

        /// <summary>
        /// Same status set as TransfersOrRepairsInProgressOrWaiting, but only for transfer jobs
        /// whose source node has the given identifier. Job_ExecutionEvent uses it to decide whether
        /// a source node can show its final state.
        /// </summary>
        public bool TransfersInProgressOrWaitingForSourceNode(Guid identifier)
        {
            lock (m_ActivePlans)
            {
                return m_ActivePlans.Any(plan => plan.Jobs.Any(job => job is ITransfer &&
                                                                        job.SourceNode.Identifier == identifier &&
                                                                        (job.Status == JobStatus.Waiting ||
                                                                        job.Status == JobStatus.WaitingForStart ||
                                                                        job.Status == JobStatus.Pauzed ||
                                                                        job.Status == JobStatus.Executing ||
                                                                        job.Status == JobStatus.WaitingForClip)));
            }
        }

        /// <summary>
        /// True when any verification job is waiting, waiting for start, paused, executing or
        /// waiting for a clip.
        /// </summary>
        public bool VerificationInProgress
        {
            get
            {
                lock (m_ActivePlans)
                {
                    return m_ActivePlans.Any(plan => plan.Jobs.Any(job => job is IVerificationJob &&
                                                                        (job.Status == JobStatus.Waiting ||
                                                                        job.Status == JobStatus.WaitingForStart ||
                                                                        job.Status == JobStatus.Pauzed ||
                                                                        job.Status == JobStatus.Executing ||
                                                                        job.Status == JobStatus.WaitingForClip)));
                }
            }
        }

        /// <summary>
        /// Counts transfers that are hashing, waiting for start, paused, executing or waiting for a
        /// clip, but not plain Waiting ones. StartJobs reads it again on every loop pass, so a
        /// transfer it has just started counts toward the concurrency limit right away, while the
        /// queued Waiting jobs do not.
        /// </summary>
        public int TransfersInProgressCount
        {
            get
            {
                lock (m_ActivePlans)
                {
                    return m_ActivePlans.Sum(plan => plan.Jobs.Count(job => job is ITransfer &&
                                                                                (job.Status == JobStatus.Hashing ||
                                                                                job.Status == JobStatus.WaitingForStart ||
                                                                                job.Status == JobStatus.Pauzed ||
                                                                                job.Status == JobStatus.Executing ||
                                                                                job.Status == JobStatus.WaitingForClip)));
                }
            }
        }

        public bool HasNewDrives
        {
            get { return ConnectedStorage.Any(storage => storage.IsNew); }
        }
        #endregion

        /// <summary>
        /// Decides whether a drop is shown as allowed. An internal drag of a node is always
        /// accepted except onto Destinations, which accept only Source and Project nodes. An
        /// external list of paths is refused by Unused, accepted whole by Sources, and accepted by
        /// Destinations only when it contains no files. A null or empty path list with no dragged
        /// node, or any other target list, gives false.
        /// </summary>
        public bool IsDropAllowed(AsyncObservableCollection<Node> nodeList, Node draggedNode, string[] stringlist)
        {
            if (draggedNode != null)
            {
                //Destinations accept Source and Project nodes
                if (nodeList == Destinations && draggedNode.NodeType != NodeType.Source && draggedNode.NodeType != NodeType.Project)
                    return false;
                return true;
            }
            else if (stringlist != null && stringlist.Length > 0)
            {
                //Dropping from external apps not allowed in Unused nodes
                if (nodeList == Unused)
                    return false;
                
                //Any file or folder list is accepted for Source
                if (nodeList == Sources)
                    return true;
                
                // For destination only a folder list is accepted, no files.
                if(nodeList == Destinations)
                    return !stringlist.ContainsFiles();
            }
            return false;
        }

        /// <summary>
        /// Moves a dragged node between the three lists, or builds a node from dropped paths, and
        /// returns the node that ended up in the target list. A dropped node that did not end up in
        /// a list is disposed, and the method returns null in that case. InvalidNodeException comes
        /// out when a bucket is dropped on Sources, when a write-protected drive is dropped on
        /// Destinations, or when path validation fails.
        /// </summary>
        public Node HandleDroppedNode(AsyncObservableCollection<Node> nodeList, Node droppedNode, string[] stringlist, string label = null)
        {
            bool changed = false;
            Node newNode = null;

            //Check dropped node before processing
            bool droppedNodeMoved = droppedNode != null &&
                ((droppedNode.Location == NodeLocation.Unused && nodeList != Unused) || 
                 (droppedNode.Location == NodeLocation.Source && nodeList != Sources) || 
                 (droppedNode.Location == NodeLocation.Destination && nodeList != Destinations));
            // Internal moves need droppedNodeMoved, while external drops only need a non-null path
            // list. ResetNodes and CancelNewTransfers pass an empty array, so their calls pass
            // this check even when the node's Location already names the target list.
            if (droppedNodeMoved || stringlist != null)
            {
                if (nodeList == Unused)
                {
                    if (droppedNode != null && !Unused.Contains(droppedNode))
                    {
                        // The node is taken out of both other lists before being reset. A former
                        // source also loses its workflow and its queued review, so a later drop
                        // starts from a fresh workflow.
                        Sources.Remove(droppedNode);

                        if (droppedNode.Location == NodeLocation.Source)
                        {
                            droppedNode.WorkFlow = null;
                            TransferReviews.Remove(droppedNode);
                        }

                        Destinations.Remove(droppedNode);
                        droppedNode.Reset();

                        // The node goes back to Unused only when no node of the same storage is
                        // left in any list. When another node of that storage remains, changed
                        // stays false and the node is disposed at the end of the method.
                        if (!Unused.Any(node => node.Storage.Identifier == droppedNode.Storage.Identifier) &&
                            !Sources.Any(node => node.Storage.Identifier == droppedNode.Storage.Identifier) &&
                            !Destinations.Any(node => node.Storage.Identifier == droppedNode.Storage.Identifier))
                        {
                            Unused.Add(droppedNode);
                            changed = true;
                        }
                    }
                }
                else if (nodeList == Sources)
                {
                    if (droppedNode != null)
                    {
                        if (!Sources.Contains(droppedNode))
                        {
                            // A bucket cannot be a source. The check runs before any list is
                            // touched, so the exception leaves every list as it was.
                            if (droppedNode.Storage.StorageType == StorageType.Bucket)
                            {
                                m_Logger.Warn("Drive '" + droppedNode.StandardLabel + "' is a S3 bucket, not allowed to move to Source");
                                throw new InvalidNodeException(InvalidReasonType.S3Source, droppedNode.DisplayLabel);
                            }
                            else
                            {
                                Unused.Remove(droppedNode);
                                Destinations.Remove(droppedNode);
                                droppedNode.Location = NodeLocation.Source;
                                Sources.Add(droppedNode);
                                changed = true;

                                List<DestinationNode> destinations;
                                // The new source is queued for review only when at least one
                                // destination still lacks a job for it. With no destinations at
                                // all it is not queued.
                                if(SourceWillBeTransferred(droppedNode, out destinations))
                                {
                                    TransferReviews.Add(droppedNode);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Dropped paths become one node on the drive they share. When they are
                        // network paths, the node is null here and the drive is mapped instead,
                        // and the source node appears later when AddNewOrUpdateDrive sees the new
                        // drive letter.
                        newNode = CreateNodeFromExplorer(NodeLocation.Source, stringlist, label);
                        if (newNode != null)
                        {
                            // A node for a whole drive, of Source type, replaces the Unused node
                            // of the same storage. A folder node leaves the drive's Unused entry
                            // in place.
                            if (newNode.NodeType == NodeType.Source)
                                Unused.RemoveWhere(n => n.Storage.Identifier == newNode.Storage.Identifier);

                            Sources.Add(newNode);
                            changed = true;

                            List<DestinationNode> destinations;
                            if (SourceWillBeTransferred(newNode, out destinations))
                            {
                                TransferReviews.Add(newNode);
                            }
                        }
                    }
                }
                else if (nodeList == Destinations)
                {
                    if (droppedNode != null)
                    {
                        if (!Destinations.Contains(droppedNode))
                        {
                            // Write protection is checked before any list changes, so a refused
                            // drop leaves the node where it was and the exception reaches the
                            // caller.
                            if (!droppedNode.Storage.WriteProtected)
                            {
                                Unused.Remove(droppedNode);
                                Sources.Remove(droppedNode);

                                if (droppedNode.Location == NodeLocation.Source)
                                {
                                    droppedNode.WorkFlow = null;
                                    TransferReviews.Remove(droppedNode);
                                }

                                droppedNode.Location = NodeLocation.Destination;
                                Destinations.Add(droppedNode);
                                changed = true;

                                // All source that had a review that has ended will download
                                foreach (var source in Sources.Where(source => !TransferReviews.Contains(source)))
                                {
                                    TransferReviews.Add(source);
                                }
                            }
                            else
                            {
                                m_Logger.Warn("Drive '" + droppedNode.StandardLabel + "' is write protected, not allowed to move to Destination");
                                throw new InvalidNodeException(InvalidReasonType.WriteProtectedDestination, droppedNode.DisplayLabel);
                            }
                        }
                    }
                    else if (stringlist != null)
                    {
                        // Handle one destination at a time
                        newNode = CreateNodeFromExplorer(NodeLocation.Destination, new[] {stringlist[0]});
                        if (newNode != null)
                        {
                            Unused.RemoveWhere(n => n.Storage.Identifier == newNode.Storage.Identifier);

                            Destinations.Add(newNode);
                            changed = true;

                            // All source that had a review that has ended will download
                            foreach (var source in Sources.Where(source => !TransferReviews.Contains(source)))
                            {
                                TransferReviews.Add(source);
                            }
                        }

                        stringlist = stringlist.Skip(1).ToArray();
                        if (stringlist.Length != 0)
                        {
                            HandleDroppedNode(Destinations, null, stringlist, null);
                        }
                    }
                }
            }

            // A dragged node that was meant to move but was refused by every branch is disposed so
            // its watchers stop, and null is returned in its place.
            if (droppedNode != null && droppedNodeMoved && changed == false)
            {
                //Dispose dragged Node
                droppedNode.Dispose();
                droppedNode = null;
            }

            return newNode ?? droppedNode;
        }

        /// <summary>
        /// Builds a node for dropped paths, and the paths have to share their first two characters,
        /// such as a drive letter and colon. A match on a connected drive gives a node on that
        /// drive holding only the paths that exist. A UNC path with no matching drive is mapped to
        /// a free letter and null is returned. Any other prefix is matched against storage volume
        /// names, such as a NAS. Every refusal is logged and raised as InvalidNodeException with a
        /// reason.
        /// </summary>
        private Node CreateNodeFromExplorer(NodeLocation location, string[] paths, string label = null)
        {
            Node newNode = null;
            bool mapped = false;

            //Only process if valid paths are given
            if (paths != null && paths.Length > 0 && paths.All(path => path.StartsWith(paths[0].Substring(0, 2))))
            {
                Drive drive = ConnectedStorage.FirstOrDefault(storage => storage.RootPath == paths[0].Substring(0, 2)) as Drive;

                //Set path if network drive
                if (drive == null && LongPath.Common.IsPathUnc(paths[0])) 
                {
                    mapped = true;
                    MapPathsToNetworkDrive(location, paths);
                }
                else if (mapped == false && drive != null) //path is local drive
                {
                    // Three checks apply to destinations only: the drive must not be
                    // write-protected, the first path must not be a file, and the first path must
                    // exist. A source passes all three and is only filtered down to the paths that
                    // exist.
                    if (!(location == NodeLocation.Destination && drive.WriteProtected))
                    {
                        if (!(location == NodeLocation.Destination && paths[0].IsFile()))
                        {
                            //Only folders and folder lists are allowed when dropping Destinations
                            if (!(location == NodeLocation.Destination && !paths[0].FileOrFolderExists()))
                            {
                                // Paths that no longer exist are dropped from the node. For
                                // example, dropping A, B and C where only B exists gives a node
                                // for B alone. When none exist, the error names the single path,
                                // or every path on its own line.
                                string[] existingPaths = paths.Where(path => path.FileOrFolderExists()).ToArray();
                                if(existingPaths.Length > 0)
                                {
                                    //Ensure that the VisibleDisk reference to which Storage refers, gets an IsNew value of false 
                                    drive.IsNew = false;
                                    newNode = new Node(drive, location, existingPaths);
                                    newNode.PropertyChanged += Node_PropertyChanged;
                                    newNode.Disposed += Node_Disposed;

                                    if (label != null)
                                        newNode.CustomLabel = label;

                                    return newNode;
                                }
                                else
                                {
                                    if (paths.Length == 1)
                                    {
                                        m_Logger.Warn("'" + paths[0] + "' does not exist");
                                        throw new InvalidNodeException(InvalidReasonType.DoesNotExist, paths[0]);
                                    }
                                    else
                                    {
                                        StringBuilder uniquePaths = new StringBuilder();
                                        foreach(var path in paths)
                                        {
                                            uniquePaths.AppendLine(path);
                                        }

                                        m_Logger.Warn("Paths '" + uniquePaths.ToString() + "' do not exist");
                                        throw new InvalidNodeException(InvalidReasonType.DoesNotExist, uniquePaths.ToString());
                                    }
                                }
                            }
                            else
                            {
                                m_Logger.Warn("'" + paths[0] + "' does not exist");
                                throw new InvalidNodeException(InvalidReasonType.DoesNotExist, paths[0]);
                            }
                        }
                        else
                        {
                            m_Logger.Warn("File '" + paths[0] + "' can not be set as destination");
                            throw new InvalidNodeException(InvalidReasonType.FileDestination, paths[0]);
                        }
                    }
                }

                //If drive is external, 
                if (mapped == false && drive == null)
                {
                    IStorage storage = ConnectedStorage.FirstOrDefault(s => paths[0].StartsWith(s.VolumeName, StringComparison.InvariantCultureIgnoreCase));
                    if (storage != null)
                    {                        
                        //If a network drive is dropped when there is a NAS available with the same volumename, then create a node for the NAS. Remove the network drive path excee driveletter and \
                        string[] pathParts = null;
                        try
                        {
                            // The leading volume name is replaced by the storage root, and leading
                            // backslashes are trimmed after joining. For example, with volume name
                            // Media and root R, Media\Day1\Card becomes R\Day1\Card. When the
                            // first component is not exactly the volume name, pathParts stays null
                            // and the node covers the whole storage.
                            string[] pathComponents = paths[0].Split('\\');
                            if (pathComponents.Length > 1 && pathComponents[0].Equals(storage.VolumeName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                pathComponents[0] = storage.RootPath;
                                pathParts = new[] { string.Join("\\", pathComponents).TrimStart('\\') };
                            }
                        }
                        catch
                        {
                            //Do not add the path parts. Just create a node for the NAS
                        }

                        //Ensure that the VisibleDisk reference to which Storage refers, gets an IsNew value of false 
                        storage.IsNew = false;
                        newNode = new Node(storage, location, pathParts);
                        newNode.PropertyChanged += Node_PropertyChanged;
                        newNode.Disposed += Node_Disposed;

                        if (label != null)
                            newNode.CustomLabel = label;
                    }
                    else
                    {
                        m_Logger.Warn("'" + paths[0].Substring(0, 2) + "' does not exist");
                        throw new InvalidNodeException(InvalidReasonType.DriveDoesNotExist, paths[0].Substring(0, 2));
                    }
                }
                else if (mapped == false)
                {
                    // Fail
                    m_Logger.Warn("'" + drive.VolumeName + "' is write private and can not be used as destination");
                    throw new InvalidNodeException(InvalidReasonType.WriteProtectedDestination, drive.VolumeName);
                }
            }
            else if (paths != null)
            {
                m_Logger.Warn("Paths are on different drives");
                throw new InvalidNodeException(InvalidReasonType.NotSameDriveLetter, string.Empty);
            }

            return newNode;
        }

        /// <summary>
        /// Only sources still waiting for their first transfer get a new CustomDateTime in
        /// LocationSet. Sources already transferred keep their value.
        /// </summary>
        public void ResetSourcesAddedDate()
        {
            foreach (var source in Sources.Where(source => source.NotYetTransferred))
            {
                source.LocationSet = new CustomDateTime();
            }
        }

        /// <summary>
        /// Moves every source, every destination, or both back to Unused through HandleDroppedNode.
        /// The type name is compared without case, and null means both. Each move follows the
        /// Unused rules, so a node whose storage still has another node in a list is disposed
        /// instead.
        /// </summary>
        public void ResetNodes(string type = null)
        {
            if (type == null || type.Equals("Sources", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var node in Sources)
                {
                    HandleDroppedNode(Unused, node, new string[] { }, null);
                }
            }

            if (type == null || type.Equals("Destinations", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var node in Destinations)
                {
                    HandleDroppedNode(Unused, node, new string[] { }, null);
                }
            }
        }

        /// <summary>
        /// Detaches only the PropertyChanged handler; the Disposed subscription is left as it was.
        /// </summary>
        private void Node_Disposed(object sender, EventArgs e)
        {
            (sender as Node).PropertyChanged -= Node_PropertyChanged;
        }

        /// <summary>
        /// Reacts to node property changes. A label change recomputes the transfer count.
        /// AutoMoveToSource moves a node that is still in Unused into Sources and logs a refused
        /// move instead of throwing it. A Paths change recomputes the count only for nodes in
        /// Sources or Destinations.
        /// </summary>
        void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null)
            {
                Node node = sender as Node;
                switch (e.PropertyName)
                {
                    case "CustomLabel":
                        SetTransferPossibleAndNewTransfersCount();
                        break;
                    case "AutoMoveToSource":
                        if (Unused.Contains(node))
                        {
                            try
                            {
                                HandleDroppedNode(Sources, node, new string[] {});
                            }
                            catch (InvalidNodeException)
                            {
                                m_Logger.DebugFormat("InvalidDestinationException on Autosourcing after DiskLabel change");
                            }
                        }
                        break;
                    case "Paths":
                        if (Sources.Contains(node) || Destinations.Contains(node))
                        {
                            SetTransferPossibleAndNewTransfersCount();
                        }
                        break;
                }
            }
        }
        
        /// <summary>
        /// Maps UNC paths to free drive letters and records each path rewritten onto its letter.
        /// For a source, the common path of all paths is tried first so they share one letter. When
        /// GetCommonPath returns P and the free letter is L, each path has P replaced by L; for
        /// example, P=\\srv\media and L=Z: turn \\srv\media\Day1 into Z:\Day1. Without a common
        /// path, and without an access-denied result, each source path gets its own letter. A
        /// destination always maps each path on its own letter.
        /// </summary>
        private void MapPathsToNetworkDrive(NodeLocation location, string[] paths)
        {
            string newDriveLetter;
            string commonPath;
            bool accessDenied;

            if (location == NodeLocation.Source)
            {
                if ((commonPath = GetCommonPath(paths, location, out accessDenied)) != null && !accessDenied)
                {
                    if ((newDriveLetter = NetworkPathHelper.GetFirstFreeDriveLetter()) != null)
                    {
                        foreach (var directory in paths)
                        {
                            // Paths are recorded before the drive is mapped, so when the detector
                            // reports the new letter AddNewOrUpdateDrive finds them and places the
                            // drive in Sources.
                            m_AutoMappedSourcePaths.Add(directory.Replace(commonPath, newDriveLetter));
                        }

                        MapNetworkDrive(newDriveLetter, commonPath, location);
                    }
                }
                else if (accessDenied == false)
                {
                        foreach (var directory in paths)
                        {
                        if ((newDriveLetter = NetworkPathHelper.GetFirstFreeDriveLetter()) != null)
                        {
                            if ((commonPath = GetCommonPath(new string[] { directory }, location, out accessDenied)) != null)
                            {
                                m_AutoMappedSourcePaths.Add(directory.Replace(commonPath, newDriveLetter));
                                MapNetworkDrive(newDriveLetter, commonPath, location);
                            }
                        }
                        }
                }
            }
            else if (location == NodeLocation.Destination)
            {
                foreach (var directory in paths)
                {
                    if ((newDriveLetter = NetworkPathHelper.GetFirstFreeDriveLetter()) != null)
                    {
                        if ((commonPath = GetCommonPath(new string[] { directory }, location, out accessDenied)) != null)
                        {
                            m_AutoMappedDestinationPaths.Add(directory.Replace(commonPath, newDriveLetter));
                            MapNetworkDrive(newDriveLetter, commonPath, location);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns an UnauthorizedAccessException from the common-path lookup into an alert and a
        /// null result, with accessDenied set to true so the caller skips the per-path fallback for
        /// sources. Other exceptions are passed to the caller.
        /// </summary>
        private string GetCommonPath(string[] paths, NodeLocation location, out bool accessDenied)
        {
            accessDenied = false;
            try
            {
                return paths.GetCommonPath();
            }
            catch (UnauthorizedAccessException)
            {
                ShowAccessDeniedAlert(paths[0], location);
                accessDenied = true;
                return null;
            }            
        }

        /// <summary>
        /// Only UnauthorizedAccessException is caught and shown as an access-denied alert for the
        /// share; other failures are passed to the caller.
        /// </summary>
        private void MapNetworkDrive(string driveLetter, string networkPath, NodeLocation location)
        {
            try
            {
                driveLetter.MapNetworkDrive(networkPath);
            }
            catch (UnauthorizedAccessException)
            {
                ShowAccessDeniedAlert(networkPath, location);                
            }
        }

        /// <summary>
        /// Shows an access-denied alert with Cancel and Authenticate buttons. Authenticate hands
        /// the path to the shell through Process.Start.
        /// </summary>
        private void ShowAccessDeniedAlert(string path, NodeLocation location)
        {
            Action acceptDelegate = delegate
            {
                System.Diagnostics.Process.Start(path);
            };

            OnUserAlertEvent("Access denied.", "'" + path + "' can't be set as " + (location == NodeLocation.Source ? "source" : "destination") + ".", new[] { new Tuple<string, bool, Action>("Cancel", false, null), new Tuple<string, bool, Action>("Authenticate", true, acceptDelegate) });
        }

        /// <summary>
        /// Counts the destinations that have no job yet for the first queued source. The job
        /// identifier is CombineGuids of the source identifier and the destination identifier, the
        /// same key that Plan jobs are checked against elsewhere. For example, with 3 destinations
        /// and one job already present for that source, the count is 2. An empty TransferReviews
        /// gives 0.
        /// </summary>
        private void SetTransferPossibleAndNewTransfersCount()
        {
            int newCount = 0;
            if (TransferReviews.Count > 0)
            {
                foreach (var destination in Destinations)
                {
                    Guid jobIdentifier = GuidHelper.CombineGuids(TransferReviews[0].Identifier, destination.Identifier);
                    lock (m_ActivePlans)
                    {
                        if (!m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Identifier == jobIdentifier)))
                            newCount += 1;
                    }
                }
            }
            NewTransfersCount = newCount;
        }

        /// <summary>
        /// Central job callback, run for each event a subscribed job raises. A deletion removes the
        /// transfer from Transfers. A verification failure creates a repair job unless the reason
        /// is Structure. Other transfer events update the source node, may queue a verification and
        /// reset the active index. StartJobs then always runs, so every job event gives waiting
        /// jobs a chance to start.
        /// </summary>
        private void Job_ExecutionEvent(object sender, JobExecutionEventArgs eventArgs)
        {
            ITransfer transferJob = null;

            if (eventArgs is JobDeletionEventArgs)
            {
                //Cancel transfer, so remove it from the Transfers tab:
                ITransfer cancelledTransferJob = (ITransfer)sender;
                Transfers.Remove(cancelledTransferJob);

                //Reset FirstActiveTransferIndex so Cancelled Tab is visible in gui:
                FirstActiveTransferIndex = 0;
            }
            else if (eventArgs is IBusinessLogic.Entities.Job.JobEventArgs.VerificationFailedEventArgs)
            {
                IVerificationJob verificationJobEnded = (IVerificationJob)sender;
                IBusinessLogic.Entities.Job.JobEventArgs.VerificationFailedEventArgs failedEventArgs = (IBusinessLogic.Entities.Job.JobEventArgs.VerificationFailedEventArgs)eventArgs;

                // Failure results are cast to VerificationResultFailure. Structure failures get no
                // repair job; every other reason leads to a repair.
                if (((ExecutionLogic.Process.VerificationResultFailure)failedEventArgs.VerificationResult).Reason != VerificationFailureReason.Structure)
                {
                    //Create Repair Job to fix failure
                    CreateAndAddRepairJob(verificationJobEnded, failedEventArgs.VerificationResult);
                }
            }
            else if (eventArgs != null) 
            {
                if (sender is ITransfer)
                {
                    transferJob = (ITransfer)sender;

                    //If all Transfer Jobs from this source are Done, Failed or Canceled but not Aborted, update the Node to show a final State.
                    if (transferJob.TransferGroup.Transfers.All(job => job.Status == JobStatus.Done || job.Status == JobStatus.Failed || job.Status == JobStatus.Cancelled) && !TransfersInProgressOrWaitingForSourceNode(transferJob.SourceNode.Identifier))
                    {
                        transferJob.SourceNode.NotifyDone();                            
                    }

                    //Check what to do with the source, when verification is enabled in setting
                    var status = transferJob.Status;
                    // When the Verification hashing setting is on, any transfer that ends as Done,
                    // Failed or Cancelled gets a verification job.
                    if ((status == JobStatus.Done || status == JobStatus.Failed || status == JobStatus.Cancelled) && SettingProvider.Instance.GetSetting("Hashing").GetValue<bool>("Verification"))
                    {
                        CreateAndAddVerificationJob(transferJob);
                    }

                    //Reset so new finished coloring can be shown:
                    SetFirstActiveTransferIndex();
                }
            }

            StartJobs();

            //Wait until after starting other jobs to allow Eject logic to decide whether source disks are in use:
            if ((transferJob != null && transferJob.Status == JobStatus.Failed) ||
                (transferJob != null && transferJob.Status == JobStatus.Cancelled))
            {
                if (SettingProvider.Instance.GetSetting("AutoEjectEnabled").GetValue<bool>() == true)
                {
                    //Event used to implement auto eject
                    EjectSource(transferJob.SourceNode.Storage);
                }
            }
        }

        /// <summary>
        /// Create Repair Job to try and fix Failed Transfer, Repair or Verify Job.
        /// Once Repair Job is Executed it checks if failed node is still existing.
        /// If so it creates a new Verification Job.
        /// </summary>
        /// <param name="verificationJob">Failed Verification Job.</param>
        /// <param name="verificationResult">Verification Result received from First Process that Failed. Generally Header or Last verification process.</param>
        private void CreateAndAddRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            // The verification job has to belong to an active plan, because First throws
            // InvalidOperationException when no plan holds its identifier. The plan builds the
            // repair job, and this engine only subscribes to its events; a null repair job is
            // ignored.
            lock (m_ActivePlans)
            {
                IRepairJob repairJob = m_ActivePlans.First(plan => plan.Jobs.Any(job => job.Identifier == verificationJob.Identifier)).CreateRepairJob(verificationJob, verificationResult);
                if (repairJob != null)
                {
                    //Subscribe to job events
                    repairJob.ExecutionEvent += Job_ExecutionEvent;
                }
            }
        }

        /// <summary>
        /// Starts waiting jobs in a fixed order: transfers first, then repairs, then verifications,
        /// each group oldest first. Jobs are copied out under the plan lock so starting them does
        /// not hold it. After each start the storage states are rebuilt so later checks see the
        /// storage as busy. At the end the engine state is updated and disk events are sent for
        /// states that changed since the last run.
        /// </summary>
        private void StartJobs()
        {
            List<IJob> allJobs;
            lock (m_ActivePlans)
            {
                allJobs = m_ActivePlans.SelectMany(plan => plan.Jobs).ToList();
            }

            Dictionary<string, StorageProcessingState> storageStates = ProcessDriveStates();

            // ThreadConcurrency of 0 or less means no limit on running transfers.
            int maxConcurrency = SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("ThreadConcurrency");
            QueuingType queuingType = SettingProvider.Instance.GetSetting("Queuing").GetValue<QueuingType>();

            //First handle waiting transfers
            foreach (ITransfer transferJob in allJobs.Where(job => job is ITransfer && job.Status == JobStatus.Waiting).OrderBy(job => job.CreationTime))
            {
                //Check if transferjob needs to be shut down due to settings
                if (maxConcurrency > 0 && TransfersInProgressCount >= maxConcurrency)
                    break;

                // TransferQueueing lets a transfer start only when none is running. DriveQueuing
                // stops the loop while any storage is transferring. FileQueuing skips, rather than
                // stops at, a job whose group still has a job waiting for start, so later groups
                // can still start.
                if (queuingType == QueuingType.TransferQueueing && TransfersInProgressCount > 0)
                {
                    break;
                }
                else if (queuingType == QueuingType.DriveQueuing)
                {
                    if (ConnectedStorage.Any(storage => storage.ProcessingState == StorageProcessingState.Transferring))
                        break;
                }
                else if (queuingType == QueuingType.FileQueuing)
                {
                    //If one of the source sessions of the Source Node is still waiting for running don't execute this one. Wait for it to run.                    
                    if (transferJob.TransferGroup.Transfers.Any(job => job.Status == JobStatus.WaitingForStart))
                        continue;
                }

                // ProcessDriveStates also writes ProcessingState on each storage, so the
                // DriveQueuing test on the next pass sees the storage this job has just made busy.
                if (TryToStartJobOnStorage(transferJob, allJobs))                
                    storageStates = ProcessDriveStates();
            }

            //If existing, first handle repair jobs
            foreach (IRepairJob repairJob in allJobs.Where(job => job is IRepairJob && (job.Status == JobStatus.Waiting || job.Status == JobStatus.WaitingForStart)).OrderBy(job => job.CreationTime))
            {
                if (TryToStartJobOnStorage(repairJob, allJobs))
                    storageStates = ProcessDriveStates();
            }

            //Then handle waiting verify jobs
            foreach (IVerificationJob verificationJob in allJobs.Where(job => job is IVerificationJob && (job.Status == JobStatus.Waiting || job.Status == JobStatus.WaitingForStart)).OrderBy(job => job.CreationTime))
            {
                if (TryToStartJobOnStorage(verificationJob, allJobs))
                    storageStates = ProcessDriveStates();
            }

            // SendDiskStateEvents gets the previous snapshot, which is null on the first run, and
            // the new one; the new one is then kept for the next comparison.
            SetEngineState();
            SendDiskStateEvents(m_CurrentStorageStates, storageStates);
            m_CurrentStorageStates = storageStates;
        }

        /// <summary>
        /// Starts one job when the storage it needs allows it, and returns what AddJobToThreadPool
        /// reports. A transfer or repair needs both its source and destination storage connected
        /// and not ejected, and it pauses clip-waiting verifications on both. A verification waits
        /// while its storage is transferring, repairing or ejected, but starts anyway when its
        /// storage is gone so that it can fail on the missing drive.
        /// </summary>
        private bool TryToStartJobOnStorage(IJob jobToStart, List<IJob> allJobs)
        {
            bool started = false;

            if (jobToStart is ITransfer)
            {
                ITransfer transferJobToStart = (ITransfer)jobToStart;
                if (StorageConnected(transferJobToStart.SourceNode.Storage.RootPath) && StorageConnected(transferJobToStart.DestinationNode.Storage.RootPath))
                {
                    StorageProcessingState sourceState = GetStorageState(transferJobToStart.SourceNode.Storage.RootPath);
                    StorageProcessingState destinationState = GetStorageState(transferJobToStart.DestinationNode.Storage.RootPath);

                    if (sourceState != StorageProcessingState.Ejected && destinationState != StorageProcessingState.Ejected)
                    {
                        started = AddJobToThreadPool(jobToStart);

                        //Stop verification of files on source:
                        PauzeVerificationOnStorage(allJobs, transferJobToStart.SourceNode.Storage.RootPath);

                        //Stop verification of files on destination:
                        PauzeVerificationOnStorage(allJobs, transferJobToStart.DestinationNode.Storage.RootPath);
                    }
                }
            }
            else if (jobToStart is IVerificationJob)
            {
                IVerificationJob verificationJobToStart = (IVerificationJob)jobToStart;

                if (StorageConnected(verificationJobToStart.SourceNode.Storage.RootPath))
                {
                    switch (GetStorageState(verificationJobToStart.SourceNode.Storage.RootPath))
                    {
                        case StorageProcessingState.Transferring:
                        case StorageProcessingState.Repairing:
                        case StorageProcessingState.Ejected:
                            break;
                        default:
                            started = AddJobToThreadPool(jobToStart);
                            break;
                    }
                }
                //If verificationjob is made for offline disk, then the verify job should start, so it can detect the drive has vanished. The verifyjob will then fail
                else
                {
                    started = AddJobToThreadPool(jobToStart);
                }
            }
            else if (jobToStart is IRepairJob)
            {
                IRepairJob repairJobToStart = (IRepairJob)jobToStart;

                // The repair job picks its source from the connected storage before the checks, so
                // the connection and state tests use the source it has chosen.
                repairJobToStart.DetermineSourceToRepairFrom(ConnectedStorage);

                if (StorageConnected(repairJobToStart.SourceNode.Storage.RootPath) && StorageConnected(repairJobToStart.DestinationNode.Storage.RootPath))
                {
                    StorageProcessingState sourceState = GetStorageState(repairJobToStart.SourceNode.Storage.RootPath);
                    StorageProcessingState destinationState = GetStorageState(repairJobToStart.DestinationNode.Storage.RootPath);

                    if (sourceState != StorageProcessingState.Ejected && destinationState != StorageProcessingState.Ejected)
                    {
                        started = AddJobToThreadPool(jobToStart);

                        //Stop verification of files on source:
                        PauzeVerificationOnStorage(allJobs, repairJobToStart.SourceNode.Storage.RootPath);

                        //Stop verification of files on destination:
                        PauzeVerificationOnStorage(allJobs, repairJobToStart.DestinationNode.Storage.RootPath);
                    }
                }
                //If repairjob is made for offline disk, then the job should start, so it can detect the drive has vanished. The repairjob will then fail
                else 
                {
                    started = AddJobToThreadPool(jobToStart);
                }
            }
            return started;
        }

        /// <summary>
        /// Throws when no connected storage has this root path; every caller checks
        /// StorageConnected first.
        /// </summary>
        private StorageProcessingState GetStorageState(string rootPath)
        {
            return ConnectedStorage.First(storage => storage.RootPath == rootPath).ProcessingState;
        }

        private bool StorageConnected(string rootPath)
        {
            return ConnectedStorage.Any(storage => storage.RootPath == rootPath);
        }

        /// <summary>
        /// Pauses repair jobs that are waiting for a clip when their source root equals
        /// sourceLetter or their destination root equals destinationLetter. With the default empty
        /// destinationLetter, only the source match applies in practice.
        /// </summary>
        private void PauzeRepairOnDrives(List<IJob> allJobs, string sourceLetter, string destinationLetter = "")
        {
            foreach (IRepairJob repairJob in allJobs.Where(job => job is IRepairJob))
            {
                if (repairJob.Status == JobStatus.WaitingForClip)
                {
                    if (repairJob.SourceNode.Storage.RootPath == sourceLetter || repairJob.DestinationNode.Storage.RootPath == destinationLetter)
                    {
                        repairJob.Pauze();
                    }
                }
            }
        }

        /// <summary>
        /// Only verifications in WaitingForClip status on the given root are paused; executing
        /// verifications are left running.
        /// </summary>
        private void PauzeVerificationOnStorage(List<IJob> allJobs, string sourceLetter)
        {
            foreach (IVerificationJob verificationJob in allJobs.Where(job => job is IVerificationJob))
            {
                if (verificationJob.Status == JobStatus.WaitingForClip)
                {
                    if (verificationJob.SourceNode.Storage.RootPath == sourceLetter)
                    {
                        verificationJob.Pauze();
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes every storage's ProcessingState from the active jobs by priority: Repairing,
        /// then Transferring, then Verifying. A storage with none of these that is neither Idle nor
        /// Ejected becomes Preparing; for example, a storage whose verification just finished goes
        /// from Verifying to Preparing, not to Idle. Returns a snapshot keyed by identifier, and
        /// Dictionary.Add requires the identifiers to be unique. The work runs under m_DrivesLock,
        /// with the plan lock nested only for the job copy.
        /// </summary>
        private Dictionary<string, StorageProcessingState> ProcessDriveStates()
        {
            Dictionary<string, StorageProcessingState> storageStates = new Dictionary<string, StorageProcessingState>();
            lock (m_DrivesLock)
            {
                List<IJob> allJobs;
                lock (m_ActivePlans)
                {
                    allJobs = m_ActivePlans.SelectMany(plan => plan.Jobs).ToList();
                }

                foreach (IStorage storage in ConnectedStorage)
                {
                    //The first if statements determines the most important state
                    if (allJobs.Where(job => job is IRepairJob && (job.Status == JobStatus.WaitingForClip || job.Status == JobStatus.WaitingForStart || job.Status == JobStatus.Pauzed || job.Status == JobStatus.Executing)).Any(job => job.SourceNode.Storage == storage || ((IRepairJob)job).DestinationNode.Storage == storage))
                    {
                        storage.ProcessingState = StorageProcessingState.Repairing;
                    }
                    else if (allJobs.Where(job => job is ITransfer && (job.Status == JobStatus.Hashing || job.Status == JobStatus.WaitingForStart || job.Status == JobStatus.Pauzed || job.Status == JobStatus.Executing || job.Status == JobStatus.WaitingForClip)).Any(job => job.SourceNode.Storage == storage || ((ITransfer)job).DestinationNode.Storage == storage))
                    {
                        storage.ProcessingState = StorageProcessingState.Transferring;
                    }
                    else if (allJobs.Where(job => job is IVerificationJob && (job.Status == JobStatus.WaitingForClip || job.Status == JobStatus.WaitingForStart || job.Status == JobStatus.Pauzed || job.Status == JobStatus.Executing)).Any(job => job.SourceNode.Storage == storage))
                    {
                        storage.ProcessingState = StorageProcessingState.Verifying;
                    }
                    else if (storage.ProcessingState != StorageProcessingState.Idle && storage.ProcessingState != StorageProcessingState.Ejected)
                    {
                        storage.ProcessingState = StorageProcessingState.Preparing;
                    }

                    storageStates.Add(storage.Identifier, storage.ProcessingState);
                }
            }
            return storageStates;
        }

        private static bool AddJobToThreadPool(IJob jobToStart)
        {
            // Start decides whether the job runs now. When it does, Execute is queued on the
            // thread pool and the result of QueueUserWorkItem is returned. When Start returns
            // false nothing is queued and the method still returns true.
            if (jobToStart.Start())
            {
                int availableWorkerThreads, availableIoThreads;
                ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableIoThreads);
                m_Logger.Info(String.Format("Starting job {0}, {1} threads available in pool", jobToStart.Identifier, availableWorkerThreads));

                return ThreadPool.QueueUserWorkItem(new WaitCallback(jobToStart.Execute));
            }
            return true;
        }
        #region Transfer Actions
        /// <summary>
        /// Returns null when a transfer can start, or a description of what blocks it. The first
        /// queued source is checked first, for a folder problem or for having no files. Only when
        /// the source is fine are the destinations checked, and write-protected destinations and
        /// destinations with invalid folders are all collected into one result.
        /// </summary>
        public CanNotStartTransferInformation ValidateTransferPossible()
        {
            CanNotStartTransferInformation canNotStartInformation = null;
            long totalBytesToCopy = 0;
            if (TransferReviews.Count > 0)
            {
                //Wait untill all totalBytesToCopy are known for all source in case Autosource is used
                //All must be known to Bundle transfers from same source.
                while (TransferReviews[0].TotalBytesToCopy == -1)
                {
                    new ManualResetEvent(false).WaitOne(100);
                }

                totalBytesToCopy += TransferReviews[0].TotalBytesToCopy;

                //Handle Source Folder issue
                if (TransferReviews[0].NodeType != NodeType.Source && !TransferReviews[0].SelectedItemsValid)
                {
                    canNotStartInformation = new CanNotStartTransferInformation(new List<Node>() { TransferReviews[0] }, 0);
                    canNotStartInformation.Reason = BlockingType.SourceFolderProblem;
                }
                else if (TransferReviews[0].TotalBytesToCopy == 0 && TransferReviews[0].FilesToCopyCount == 0)
                {
                    canNotStartInformation = new CanNotStartTransferInformation(new List<Node>() { TransferReviews[0] }, 0);
                    canNotStartInformation.Reason = BlockingType.NoFiles;
                }
            }

            //If source does not have any issues continue with check destination for other issues.
            if (canNotStartInformation == null)
            {
                foreach (var destination in Destinations)
                {
                    if (destination.Storage.WriteProtected)
                    {
                        if (canNotStartInformation == null)
                        {
                            canNotStartInformation = new CanNotStartTransferInformation(new List<Node>() { TransferReviews[0] }, totalBytesToCopy);
                        }
                        canNotStartInformation.AddDestinationWithWriteProtection(destination);
                    }
                    else if (!destination.SelectedItemsValid && destination.NodeType != NodeType.Source)
                    {
                        if (canNotStartInformation == null)
                        {
                            canNotStartInformation = new CanNotStartTransferInformation(new List<Node>() { TransferReviews[0] }, totalBytesToCopy);
                        }
                        canNotStartInformation.AddDestinationWithFalseDestinationFolder(destination);
                    }
                }
            }
            return canNotStartInformation;
        }

		/// <summary>
		/// Builds at most one entry: the first queued source with the destinations it still needs,
		/// limited to startList when one is given. The list is empty when nothing is queued, when
		/// no destination is left, or when the source is held for clip review.
		/// </summary>
		private List<Tuple<SourceNode, DestinationNode[]>> BuildNewTreeList(List<Guid> startList = null)
        {
            List<Tuple<SourceNode, DestinationNode[]>> treeList = new List<Tuple<SourceNode, DestinationNode[]>>();
			List<DestinationNode> destinationNodes;
            SourceNode sourceNode;
			if (TransferReviews.Count > 0 && SourceWillBeTransferred(TransferReviews[0], out destinationNodes, startList) && SourceReadyToBeTransferred(out sourceNode))
			{
				treeList.Add(new Tuple<SourceNode, DestinationNode[]>(sourceNode, destinationNodes.ToArray()));
			}
            return treeList;
        }

        /// <summary>
        /// Takes the first queued source off TransferReviews and wraps it as a SourceNode. A
        /// first-time source gets a deep copy of its workflow, or of the selected preset, so later
        /// preset edits do not change it, and the review counters are saved. A resumed source is
        /// wrapped as it is. The Photo clip-review branch returns false and leaves the source in
        /// the queue, and the caller then builds no plan.
        /// </summary>
        private bool SourceReadyToBeTransferred(out SourceNode sourceNode)
        {
            sourceNode = null;

            if (TransferReviews[0].NotYetTransferred) 
            {
                TransferReviews[0].UnSubscribeSourceReviewChanges();

                //Only make the deep copy to store current New Source Review Setting values
                TransferReviews[0].WorkFlow = (TransferReviews[0].WorkFlow ?? WorkFlowProvider.Instance.SelectedPreset).DeepCopy();

				// The Photo license needs a clip review before the transfer when the workflow asks
				// for one, no values are set yet, and no clip review is open; the source is then
				// sent to ClipReviews instead of being copied.
				if (SettingProvider.Instance.LicenseType == LicenseType.Photo && 
					TransferReviews[0].WorkFlow.ClipReview != null && 
					TransferReviews[0].WorkFlow.ClipReviewValues == null &&
					ClipReviews.Count == 0)
				{
					AddToClipReviewWhenMediaEgineInstalled();
					return false;
				}

                TransferReviews[0].NotYetTransferred = false;
                sourceNode = new SourceNode(TransferReviews[0]);

                TransferReviews.RemoveAt(0);

                //Save New Source Review Setting values                                
                WorkFlowHelper.IncrementSourceReviewCounters(WorkFlowProvider.Instance.SelectedPreset);
                WorkFlowProvider.Instance.SaveSourceReviewValuesAndIncrementer(WorkFlowProvider.Instance.SelectedPreset);

            }
            else // Resume a transfer for an existing node 
            {
                sourceNode = new SourceNode(TransferReviews[0]);
                TransferReviews.RemoveAt(0);
            }

            return true;
        }

		/// <summary>
		/// Adds the first queued source to ClipReviews when the media engine is installed.
		/// Otherwise it runs InstallMediaEngineDelegate, checks again, and cancels the new
		/// transfers when the engine is still missing, which moves the queued source back to
		/// Unused.
		/// </summary>
		private void AddToClipReviewWhenMediaEgineInstalled()
		{
			if (MediaEngineProvider.Instance.MediaEngineInstalled)
			{
				ClipReviews.Add(TransferReviews[0]);
			}
			else
			{
				if (InstallMediaEngineDelegate != null)
				{
					InstallMediaEngineDelegate();
				}

				if (MediaEngineProvider.Instance.MediaEngineInstalled)
				{
					ClipReviews.Add(TransferReviews[0]);
				}
				else
				{
					CancelNewTransfers();
				}
			}
		}

		/// <summary>
		/// Collects the destinations that have no job yet for this source, optionally limited to
		/// job identifiers in startList. Each DestinationNode gets the destination's position in
		/// Destinations, counted even for destinations that are skipped. For example, with
		/// destinations A, B and C where only B already has a job, the list holds A with 0 and C
		/// with 2.
		/// </summary>
		public bool SourceWillBeTransferred(Node source, out List<DestinationNode> destinationNodeList, List<Guid> startList = null)
        {
            destinationNodeList = new List<DestinationNode>();

            int i = 0;

            foreach (Node destination in Destinations)
            {
				DestinationNode destinationNode = new DestinationNode(destination, i++);
                Guid jobIdentifier = GuidHelper.CombineGuids(source.Identifier, destination.Identifier);
                lock (m_ActivePlans)
                {
                    if (!m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Identifier == jobIdentifier)))
                    {
                        if (startList == null || startList.Contains(jobIdentifier))
                        {
                            destinationNodeList.Add(destinationNode);
                        }
                    }
                }
            }

            return destinationNodeList.Count > 0;
        }

        /// <summary>
        /// Cancel all Jobs
        /// </summary>
        public async Task CancelAllJobs()
        {
            List<IJob> allJobs;
            lock (m_ActivePlans)
            {
                allJobs = m_ActivePlans.SelectMany(plan => plan.Jobs).ToList();
            }

            //Cancel all jobs
            allJobs.ForEach(job => job.Cancel(null));
        }
        
        /// <summary>
        /// Adds the first queued source once for each destination that still lacks a job for it,
        /// then sends each entry back to Unused through HandleDroppedNode.
        /// </summary>
        public void CancelNewTransfers()
        {
            List<Node> sourcesToCancel = new List<Node>();

            if (TransferReviews.Count > 0)
            {
                foreach (var destination in Destinations)
                {
                    Guid jobIdentifier = GuidHelper.CombineGuids(TransferReviews[0].Identifier, destination.Identifier);
                    lock (m_ActivePlans)
                    {
                        if (!m_ActivePlans.Any(plan => plan.Jobs.Any(job => job.Identifier == jobIdentifier)))
                            sourcesToCancel.Add(TransferReviews[0]);
                    }
                }
            }

            foreach (var source in sourcesToCancel)
            {
                HandleDroppedNode(Unused, source, new string[] { });
            }
        }

        /// <summary>
        /// Does nothing unless TransferPossible is set. Otherwise it builds a plan for the first
        /// queued source and its remaining destinations, appends every job to Transfers with its
        /// events hooked up, adds the plan to m_ActivePlans and starts jobs. Only one source is
        /// handled per call, so further queued sources each need another call.
        /// </summary>
        public void Transfer(List<Guid> startList = null)
        {
            if (TransferPossible)
            {
                List<Tuple<SourceNode, DestinationNode[]>> sourceList = BuildNewTreeList(startList);

				if (sourceList == null)
				{
					OnUserAlertEvent(Hedge.WarningPresetDoesNotExistTitle, string.Format(Hedge.WarningPresetDoesNotExistdescription, SettingProvider.Instance.GetSetting("SessionVariable").GetValue<string>("SelectedPreset")));
					return;
				}

                if (sourceList.Count > 0)
                {

                    FirstNewTransferIndex = Transfers.Count;
                    IPlan plan = new Plan(sourceList);
                    for (int i = 0; i < plan.Jobs.Count; i++)
                    {
                        // Every job in a newly built plan is treated as a transfer. Handlers are
                        // attached before the plan is added and started, so no early execution
                        // event is missed.
                        ITransfer transferJob = plan.Jobs[i] as ITransfer;

                        //Subscribe to job events
                        transferJob.ExecutionEvent += Job_ExecutionEvent;

                        Transfers.Add(transferJob);
                    }

                    lock (m_ActivePlans)
                    {
                        m_ActivePlans.Add(plan);
                    }

                    StartJobs();
                    // The source has left TransferReviews and its jobs now exist, so the count is
                    // recomputed for the next queued source.
                    SetTransferPossibleAndNewTransfersCount();
                }
            }
        }
        #endregion
        #region Drives
        /// <summary>
        /// Reports a new drive to the event log with its sizes, name, interface, file system and
        /// model, using the current time as the mount time.
        /// </summary>
        private void SendDiskAddedEvent(Drive newDrive)
        {
            DiskInformation diskInformation = new DiskInformation
                                                      {
                                                          Allowed = true,
                                                          AvailableDiskSpace = newDrive.BytesAvailable,
                                                          DiskSize = newDrive.TotalBytesSize,
                                                          MountedAt = DateTime.Now,
                                                          DeviceName = newDrive.Name,
                                                          Title = newDrive.VolumeName,
                                                          RootFilePath = newDrive.Name,
                                                          Hidden = false,
                                                          ProtocolName = newDrive.ExtendedInformation.Interface,
                                                          VolumeKind = newDrive.ExtendedInformation.FileSystem,
                                                          ModelName = newDrive.ExtendedInformation.Model
                                                      };
            EventLogsProvider.Instance.DiskAdded(diskInformation);
        }

        private void SendDiskRemovedEvent(Drive drive)
        {
            DiskInformation diskInformation = new DiskInformation
                                                      {
                                                          Title = drive.VolumeName,
                                                          RootFilePath = drive.Name
                                                      };
            EventLogsProvider.Instance.DiskRemoved(diskInformation);
        }

        /// <summary>
        /// Sends an idle event for the storage with this identifier, reporting whether any transfer
        /// job reads from or writes to it and whether a related transfer is repairing. Unknown
        /// identifiers send nothing.
        /// </summary>
        private void SendDiskIdleEvent(string identifier)
        {
            var storage = ConnectedStorage.FirstOrDefault(drive => drive.Identifier == identifier);
            if (storage != null)
            {
                DiskInformation diskInformation = new DiskInformation
                                                      {
                                                          Title = storage.VolumeName,
                                                          RootFilePath = storage.Name
                                                      };
                bool transferringFrom, transferringTo, repairing;
                lock (m_ActivePlans)
                {
                    transferringFrom = m_ActivePlans.Any(plan => plan.Jobs.Any(job => job is ExecutionLogic.Job.Transfer && job.SourceNode.Storage.Identifier == identifier));
                    transferringTo = m_ActivePlans.Any(plan => plan.Jobs.Any(job => job is ExecutionLogic.Job.Transfer && (job as ExecutionLogic.Job.Transfer).DestinationNode.Storage.Identifier == identifier));
                    repairing = m_ActivePlans.Any(plan => plan.Jobs.Any(job => ((job is ExecutionLogic.Job.Transfer && (job.SourceNode.Storage.RootPath == identifier || (job as ExecutionLogic.Job.Transfer).DestinationNode.Storage.RootPath == identifier)) && job.Status == JobStatus.Repairing)));
                }

                EventLogsProvider.Instance.DiskIdle(diskInformation, transferringFrom, transferringTo, repairing);
            }
        }

        private void SendDiskBusyEvent(string rootPath)
        {
            var storage = ConnectedStorage.FirstOrDefault(s => s.RootPath == rootPath);
            if (storage != null)
            {
                DiskInformation diskInformation = new DiskInformation
                                                      {
                                                          Title = storage.VolumeName,
                                                          RootFilePath = storage.Name
                                                      };
                EventLogsProvider.Instance.DiskBusy(diskInformation);
            }
        }

        /// <summary>
        /// Ejects the ejectable storage behind nodes in each chosen list. Eject error messages are
        /// read into a local and not used further.
        /// </summary>
        public void EjectDisks(bool ejectSources, bool ejectDestinations, bool ejectConnectedDisks)
        {
            if (ejectSources)
            {
                foreach (var source in Sources.Where(source => source.Storage.IsEjectable))
                {
                    string error;
                    source.Storage.Eject(out error);
                }
            }

            if (ejectDestinations)
            {
                foreach (var destination in Destinations.Where(destination => destination.Storage.IsEjectable))
                {
                    string error;
                    destination.Storage.Eject(out error);
                }
            }

            if (ejectConnectedDisks)
            {
                foreach (var unused in Unused.Where(n => n.Storage.IsEjectable))
                {
                    string error;
                    unused.Storage.Eject(out error);
                }
            }
        }

        private void EjectSource(IStorage storage)
        {
            if (storage.IsEjectable)
            {
                string error;
                storage.Eject(out error);
            }
        }

        /// <summary>
        /// Empties every valid project destination that is not a drive root. The root, with its
        /// trailing backslash trimmed, is compared with the node's first path; a folder such as
        /// E:\Project differs from it and is emptied. Files are deleted, then subfolders
        /// recursively, and a failure on one item is swallowed so the rest are still tried.
        /// </summary>
        public void EmptyProjectFolders()
        {
            var projectDestinations = Destinations.Where(dest => dest.NodeType != NodeType.Source && dest.SelectedItemsValid);
            foreach (var destination in projectDestinations)
            {
                if (LongPath.Directory.GetDirectoryRoot(destination.Paths[0]).TrimEnd('\\') != destination.Paths[0])
                {
                    var files = LongPath.Directory.GetFiles(destination.Paths[0]);
                    if (files.Length > 0)
                    {
                        foreach (var file in files)
                        {
                            try
                            {
                                LongPath.File.Delete(file);
                            }
                            catch
                            {
                            }
                        }
                    }
                    var directories = LongPath.Directory.GetDirectories(destination.Paths[0]);
                    if (directories.Length > 0)
                    {
                        foreach (var directory in directories)
                        {
                            try
                            {
                                LongPath.Directory.Delete(directory, true);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Added and changed events take the same path with isNew true. Exceptions are logged at
        /// debug level and not passed on to the detector.
        /// </summary>
        private void m_DriveDetectorThread_DriveAdded(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            try
            {
                AddNewOrUpdateDrive(driveLetter, volumeLabel, totalSize, totalFreeSpace, true);
            }
            catch (Exception ex)
            {
                m_Logger.Debug("Exception on adding or updating new Drive: " + ex.Message);
            }
        }
		
		private void m_DriveDetectorThread_DriveChanged(object sender, string driveLetter, string volumeLabel, DriveType type, long totalSize, long totalFreeSpace)
        {
            try
            {
                AddNewOrUpdateDrive(driveLetter, volumeLabel, totalSize, totalFreeSpace, true);
            }
            catch (Exception ex)
            {
                m_Logger.Debug("Exception on adding or updating new Drive: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes every trace of a drive. Nodes on it are collected first, then it is taken out of
        /// every node list, the review queue, the disk lists and ConnectedStorage, and only then
        /// are the collected nodes disposed so their file watchers stop. With a WPF application the
        /// work is queued asynchronously on the UI dispatcher, otherwise it runs inline.
        /// </summary>
        private void m_DriveDetectorThread_DriveRemoved(object sender, string driveLetter)
        {
            Action driveRemoved = () =>
            {
                int changes = 0;

                List<Node> nodesToDispose = new List<Node>();
                nodesToDispose.AddRange(Unused.Where(node => node.Storage.Identifier == driveLetter));
                nodesToDispose.AddRange(Sources.Where(node => node.Storage.Identifier == driveLetter));
                nodesToDispose.AddRange(Destinations.Where(node => node.Storage.Identifier == driveLetter));

                if (Unused.RemoveWhere(node => node.Storage.Identifier == driveLetter))
                    changes += 1;

                if (Sources.RemoveWhere(node => node.Storage.Identifier == driveLetter))
                    changes += 1;

                if (Destinations.RemoveWhere(node => node.Storage.Identifier == driveLetter))
                    changes += 1;

                TransferReviews.RemoveWhere(node => node.Storage.Identifier == driveLetter);
                HiddenDisks.RemoveWhere(drive => drive.Identifier == driveLetter);
                VisibleDisks.RemoveWhere(drive => drive.Identifier == driveLetter);
                lock (m_DrivesLock)
                {
                    var storage = ConnectedStorage.FirstOrDefault(s => s.Identifier == driveLetter);
                    if (storage != null)
                    {
                        SendDiskRemovedEvent(storage as Drive);
                    }
                    if (ConnectedStorage.Remove(storage))
                    {
                        changes += 1;
                    }
                }

                if (changes > 0)
                {
                    m_Logger.Debug("Drive Removed: Letter = " + driveLetter);
                }

                for (int i = 0; i < nodesToDispose.Count; i++)
                {
                    //Call dispose to ensure FileSystemWatchers are stopped
                    nodesToDispose[i].Dispose();
                    nodesToDispose[i] = null;
                }
            };

            // The monitor only covers dispatching the work; with BeginInvoke the removal itself
            // runs later, after the lock has been released and pulsed.
            Monitor.Enter(m_DriveRemovedLock);
            try
            {
                // Application.Current should not be null normally.
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(driveRemoved);
                }
                else
                {
                    driveRemoved();
                }
            }
            finally
            {
                Monitor.Pulse(m_DriveRemovedLock);
                Monitor.Exit(m_DriveRemovedLock);
            }
        }

        /// <summary>
        /// Handles a drive report. A known root only gets a new label and free space, and NAS
        /// storage is not changed. An unknown root becomes a Drive, which is either filed as hidden
        /// or given a node placed by these priorities: auto-mapped source paths, auto-mapped
        /// destination paths, auto-destination, recent sources, then the auto-source search
        /// pattern. Placement is skipped when the app was started with autostart arguments. An
        /// empty label is replaced by UNTITLED.
        /// </summary>
        private void AddNewOrUpdateDrive(string driveLetter, string volumeLabel, long totalSize, long totalFreeSpace, bool isNew = false, bool reloadExtendedInfo = true)
        {
            if (string.IsNullOrEmpty(volumeLabel))
                volumeLabel = "UNTITLED";

            // ConnectedStorage changes under m_DrivesLock, which ProcessDriveStates and LoadDrives hold.
            lock (m_DrivesLock)
            lock (m_DriveLock)
            {
                var storage = ConnectedStorage.FirstOrDefault(s => s.RootPath == driveLetter);
                if (storage != null)
                {
                    if (storage.StorageType != StorageType.Nas)
                    {
                        // Reload drive information, note that higher level logic is based on the NodeAdded event being sent.
                        storage.VolumeName = volumeLabel;
                        storage.BytesAvailable = totalFreeSpace;
                    }
                }
                else
                {
                    Drive newDrive = new Drive(driveLetter, isNew, reloadExtendedInfo);
                    string[] autoSourceDestinationPath = null;
                    Node newNode = null;

                    //if NewDrive is in Hide Disk list add HandledDropNode to Hidden Disks AsyncObservableCollection
                    if (SettingProvider.Instance.GetSetting("HideDisks").GetValue<string>().Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).Any(hidden => hidden.Equals(newDrive.VolumeName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (!HiddenDisks.Any(drive => drive.VolumeName.Equals(newDrive.VolumeName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            HiddenDisks.Add(new Drive(driveLetter, isNew, reloadExtendedInfo));
                        }

                        if (!ConnectedStorage.Any(s => s.RootPath == driveLetter))
                        {
                            // Adding states
                            ConnectedStorage.Add(new Drive(driveLetter, isNew, reloadExtendedInfo));
                        }
                        return; //Hide Drives
                    }

                    if (isNew)
                    {
                        m_Logger.Debug(string.Format("Disk Added: Letter = {0}, Name = {1}, Size= {2}, AvailableSpace = {3}, Type = {4}, FileSystem = {5}, Model = {6}", driveLetter, volumeLabel, totalSize, totalFreeSpace, newDrive.StorageType, newDrive.ExtendedInformation.FileSystem, newDrive.ExtendedInformation.Model));
                    }
                    else
                    {
                        m_Logger.Debug(string.Format("Disk Loaded: Letter = {0}, Name = {1}, Size= {2}, AvailableSpace = {3}, Type = {4}, FileSystem = {5}, Model = {6}", driveLetter, volumeLabel, totalSize, totalFreeSpace, newDrive.StorageType, newDrive.ExtendedInformation.FileSystem, newDrive.ExtendedInformation.Model));
                    }

                    // VisibleDisks keeps one entry per volume label. A second drive with the same
                    // label is still added to ConnectedStorage and gets a node, but no second disk
                    // entry.
                    if (!VisibleDisks.Any(drive => drive.VolumeName.Equals(volumeLabel, StringComparison.InvariantCultureIgnoreCase))) 
                        VisibleDisks.Add(newDrive);

                    SendDiskAddedEvent(newDrive);

                    AsyncObservableCollection<Node> nodeListToAdd = Unused;
                    AsyncObservableCollection<Node> transferReview = null;

                    if (!SettingProvider.Instance.StartedWithAutostartArguments)
                    {
                        // Paths recorded when a UNC source was mapped are matched by the new root,
                        // taken out of the pending list and used as the node's paths, so the
                        // mapped share appears as the source the user dropped.
                        if (m_AutoMappedSourcePaths.Count > 0 && m_AutoMappedSourcePaths.Any(path => path.StartsWith(newDrive.RootPath)))
                        {
                            autoSourceDestinationPath = m_AutoMappedSourcePaths.Where(path => path.StartsWith(newDrive.RootPath)).ToArray();
                            m_AutoMappedSourcePaths.RemoveAll(path => path.StartsWith(newDrive.RootPath));

                            nodeListToAdd = Sources;
                        }
                        else if (m_AutoMappedDestinationPaths.Count > 0 && m_AutoMappedDestinationPaths.Any(path => path.StartsWith(newDrive.RootPath)))
                        {
                            autoSourceDestinationPath = m_AutoMappedDestinationPaths.Where(path => path.StartsWith(newDrive.RootPath)).ToArray();
                            m_AutoMappedDestinationPaths.RemoveAll(path => path.StartsWith(newDrive.RootPath));

                            nodeListToAdd = Destinations;
                        }
                        else
                        {
                            //Automatic destination has the highest priority
                            if (SettingProvider.Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>() == true && newDrive.HedgeEnabled.AutoDestinationEnabled == true)
                            {
                                if (!String.IsNullOrEmpty(newDrive.HedgeEnabled.SelectedPath) && LongPath.Path.Combine(newDrive.Name, newDrive.HedgeEnabled.SelectedPath).FileOrFolderExists())
                                {
                                    autoSourceDestinationPath = new[] { LongPath.Path.Combine(newDrive.Name, newDrive.HedgeEnabled.SelectedPath) };
                                }
                                nodeListToAdd = Destinations;
                            }

                            // Recent sources are tried in stored order, and the first folder that
                            // exists on the drive wins. The search pattern is tried only when no
                            // recent source matched.
                            if (nodeListToAdd != Destinations)
                            {
                                if (SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("RecentEnabled"))
                                {
                                    foreach (var recentSource in SettingProvider.Instance.RecentSources)
                                    {
                                        if (LongPath.Directory.Exists(LongPath.Path.Combine(newDrive.Name, recentSource)))
                                        {
                                            autoSourceDestinationPath = new[] { LongPath.Path.Combine(newDrive.Name, recentSource) };
                                            nodeListToAdd = Sources;
                                            break;
                                        }
                                    }
                                }

                                if (nodeListToAdd != Sources)
                                {
                                    if (SettingProvider.Instance.GetSetting("AutoSource").GetValue<bool>("Enabled") == true)
                                    {
                                        string autoSourcePath = string.Empty;
                                        if (FileFolderHelper.SearchPatternExistsOnDrive(driveLetter, volumeLabel, SettingProvider.Instance.GetSetting("AutoSource").GetValue<string>("SearchPattern"), out autoSourcePath))
                                        {
                                            // A match at the drive root leaves the path list null
                                            // so the node covers the whole drive; any deeper match
                                            // becomes the node's only path.
                                            if (autoSourcePath != driveLetter)
                                                autoSourceDestinationPath = new[] { autoSourcePath };
                                            nodeListToAdd = Sources;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (nodeListToAdd == Unused)
                    {
                        newNode = new Node(newDrive, NodeLocation.Unused, autoSourceDestinationPath);
                    }
                    else if (nodeListToAdd == Sources)
                    {
                        newNode = new Node(newDrive, NodeLocation.Source, autoSourceDestinationPath);
                        transferReview = TransferReviews;
                    }
                    else if (nodeListToAdd == Destinations)
                    {
                        newNode = new Node(newDrive, NodeLocation.Destination, autoSourceDestinationPath);
                    }

                    newNode.PropertyChanged += Node_PropertyChanged;
                    newNode.Disposed += Node_Disposed;

                    Action<AsyncObservableCollection<Node>, AsyncObservableCollection<Node>> addNodes = (addToNodeList, addToTransferReviews) =>
                    {
                        ConnectedStorage.Add(newDrive);
                        addToNodeList.Add(newNode);

                        if (addToTransferReviews != null)
                        {
                            addToTransferReviews.Add(newNode);
                        }
                    };
                    // Application.Current should not be null normally.
                    if (Application.Current != null)
                    {
                        // Dispatcher.Invoke is synchronous, so the drive is in ConnectedStorage
                        // and its node in the chosen list before the HFS check runs. The drive is
                        // added to ConnectedStorage in the same step as its node so the two appear
                        // together.
                        Application.Current.Dispatcher.Invoke(addNodes, nodeListToAdd, transferReview);
                    }
                    else
                    {
                        addNodes(nodeListToAdd, transferReview);
                    }

                    // Warns once for HFS file systems; the opt-out action stores the flag that
                    // turns off later warnings.
                    if (newDrive.ExtendedInformation.FileSystem.StartsWith("HFS", StringComparison.InvariantCultureIgnoreCase) && !SettingProvider.Instance.GetSetting("AlertOptOut").GetValue<bool>(@"HFS"))
                    {
                        Action optOutAction = delegate
                        {
                            SettingProvider.Instance.GetSetting("AlertOptOut").SetValue<bool>(true, @"HFS");
                        };

                        OnUserAlertEvent("HFS file system detected on " + newNode.DisplayLabel, "HFS volumes are not natively supported by Windows. Check your HFS driver if you have transfer issues.", null, new Tuple<bool, Action>(false, optOutAction));
                    }
                }
            }            
        }

        /// <summary>
        /// Appends the volume name to the tab-separated HideDisks setting and removes every visible
        /// disk and node with that name, compared without case. The drive stays in
        /// ConnectedStorage.
        /// </summary>
        public void HideDisk(Drive diskToHide)
        {
            string hiddenDisks = SettingProvider.Instance.GetSetting("HideDisks").GetValue<string>();
            List<string> hiddenDiskVolumes = hiddenDisks.Split(new[] {'\t'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            hiddenDiskVolumes.Add(diskToHide.VolumeName);
            hiddenDisks = string.Join("\t", hiddenDiskVolumes);
            SettingProvider.Instance.GetSetting("HideDisks").SetValue<string>(hiddenDisks);
            HiddenDisks.Add(diskToHide);
            VisibleDisks.RemoveWhere(drive=>drive.VolumeName.Equals(diskToHide.VolumeName, StringComparison.InvariantCultureIgnoreCase));
            Unused.RemoveWhere(node=>node.Storage.VolumeName.Equals(diskToHide.VolumeName, StringComparison.InvariantCultureIgnoreCase));
            Sources.RemoveWhere(node=>node.Storage.VolumeName.Equals(diskToHide.VolumeName, StringComparison.InvariantCultureIgnoreCase));
            Destinations.RemoveWhere(node => node.Storage.VolumeName.Equals(diskToHide.VolumeName, StringComparison.InvariantCultureIgnoreCase)); 
        }

        /// <summary>
        /// Removes the volume name from the HideDisks setting, makes the disk visible, and adds a
        /// fresh Unused node for it and for every other connected storage with the same volume
        /// name. These nodes get no property or dispose handlers.
        /// </summary>
        public void ShowDisk(Drive diskToShow)
        {
            string hiddenDisks = SettingProvider.Instance.GetSetting("HideDisks").GetValue<string>();
            List<string> hiddenDiskVolumes = hiddenDisks.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList(); 
            hiddenDiskVolumes.RemoveAll(volumeName => volumeName.Equals(diskToShow.VolumeName, StringComparison.InvariantCultureIgnoreCase));
            hiddenDisks = string.Join("\t", hiddenDiskVolumes);
            SettingProvider.Instance.GetSetting("HideDisks").SetValue<string>(hiddenDisks);
            HiddenDisks.Remove(diskToShow);
            VisibleDisks.Add(diskToShow);
            Unused.Add(new Node(diskToShow,NodeLocation.Unused,null));
            var storages = ConnectedStorage.Where(storage=>storage.VolumeName.Equals(diskToShow.VolumeName, StringComparison.InvariantCultureIgnoreCase) && !storage.Identifier.Equals(diskToShow.Identifier));
            foreach (IStorage storage in storages)
            {
                    Unused.Add(new Node(storage,NodeLocation.Unused,null));
            }
        }
        
        /// <summary>
        /// Runs on a background thread. The RalleLor device query finishes before drives are
        /// listed. Initial drives are added without reloading extended information and are not
        /// marked new. The detector is started only after this, so it does not report drives twice
        /// during the scan.
        /// </summary>
        public void LoadDrives(bool clearDrives)
		{
			// False from the call on, so a caller waiting for DrivesLoaded sees the drives this load gives.
			DrivesLoaded = false;
			// The worker thread runs an async delegate, so the thread itself ends at the first
			// await that does not complete at once, and the rest runs as a continuation.
			// Everything after the device query runs under m_DrivesLock, so drive events and state
			// updates wait for the scan.
			new Thread(async delegate()
			{
                if (RalleLorProvider.Instance.ServiceState == ServiceState.Started)
                {
                    await RalleLorProvider.Instance.GetDevicesAsync();
                }

                lock (m_DrivesLock)
				{
					// Set to false again inside the lock so that a load which started earlier
					// cannot leave the flag true for this scan.
					DrivesLoaded = false;

					// Clearing empties ConnectedStorage, VisibleDisks, the node lists and the
					// review queue, but not HiddenDisks.
					if (clearDrives)
					{
						ConnectedStorage.Clear();
						VisibleDisks.Clear();
						Unused.Clear();
						Sources.Clear();
						Destinations.Clear();
						TransferReviews.Clear();
					}

					foreach (DriveInfo drive in DriveInfo.GetDrives().Where(drive => drive.IsReady))
					{
						try
						{
							// Initial drives are passed with isNew false and reloadExtendedInfo
							// false. A failing drive is logged at debug level and the scan carries
							// on with the next one.
							AddNewOrUpdateDrive(drive.RootDirectory.FullName, drive.VolumeLabel, drive.TotalSize, drive.TotalFreeSpace, false, false);
						}
						catch (Exception ex)
						{
							m_Logger.Debug("Exception on adding new Drive: " + ex.Message);
						}
					}

					StartDriveDetectorThread();
                    // UpdateS3Buckets contains no await and so finishes synchronously; buckets are
                    // therefore in place before DrivesLoaded turns true.
                    UpdateS3Buckets();
                    DrivesLoaded = true;
				}
			}){IsBackground = true}.Start();
		}
        #endregion
        #region S3 Buckets
        /// <summary>
        /// Keeps bucket storage in line with settings and the license. A suspended or failed
        /// license without Pro removes every bucket. Otherwise each key in the CloudIntegration
        /// list names a setting that holds a JSON list of buckets; lists that cannot be read are
        /// logged and skipped. Buckets with stored credentials and a good connection are added or
        /// updated.
        /// </summary>
        public async Task UpdateS3Buckets()
        {
            if (LimeLMProvider.Instance.LicenseInformation.LicenseState.In(LicenseState.Suspended, LicenseState.Failed) && !LimeLMProvider.Instance.LicenseInformation.Pro)
            {
                RemoveBuckets();
            }
            else
            {
                List<LocalS3Bucket> localS3Buckets = new List<LocalS3Bucket>();
                foreach (string s3Bucket in SettingProvider.Instance.GetSetting("CloudIntegration").GetValue<string[]>("List"))
                {
                    try
                    {
                        string s3BucketSetting = SettingProvider.Instance.GetSetting("CloudIntegration").GetValue<string>(s3Bucket);
                        localS3Buckets.AddRange(JsonConvert.DeserializeObject<List<LocalS3Bucket>>(s3BucketSetting));
                    }
                    catch
                    {
                        m_Logger.Error("CloudIntegration" + s3Bucket + " has invalid format.");
                    }
                }

                foreach (var localS3Bucket in localS3Buckets)
                {
                    string accessKey, secret;
                    if (CredentialsHelper.GetCredentials(localS3Bucket.Id, out accessKey, out secret))
                    {
                        localS3Bucket.AccessKey = accessKey;
                        localS3Bucket.Secret = secret;

                        ConnectionStatus connectionStatus = S3ClientProvider.GetS3Client(localS3Bucket.Address, localS3Bucket.Location, accessKey, secret).CheckConnection();
                        if (connectionStatus == ConnectionStatus.AllGood)                        
                        {
                            //If bucket is not present, add bucket to GUI
                            if (!ConnectedStorage.Any(storage => storage is Bucket && storage.Identifier == localS3Bucket.Id))
                            {
                                AddBucket(localS3Bucket);
                            }
                            else // Or update it if possible.
                            {
                                UpdateBucket(localS3Bucket);
                            }
                        }
                        else
                        {
                            m_Logger.Debug(string.Format("Bucket {0} has connection status {1}", localS3Bucket.Label, connectionStatus));
                        }
                    }
                    else
                    {
                        m_Logger.Error("No valid S3 credentials found for " + localS3Bucket.Location + "@" + localS3Bucket.Address);
                    }
                }

                // Only buckets absent from the settings are removed. A configured bucket that
                // fails its connection check or has no credentials stays connected as it was.
                RemoveBuckets(localS3Buckets);
            }
        }

        /// <summary>
        /// Builds the bucket storage and its Unused node with both handlers attached; only the
        /// ConnectedStorage change is made under m_DrivesLock.
        /// </summary>
        private void AddBucket(LocalS3Bucket bucketToAdd)
        {
            Bucket bucket = new Bucket(bucketToAdd.Id, bucketToAdd.S3Provider, bucketToAdd.Address, bucketToAdd.Location, bucketToAdd.OptionalPath, bucketToAdd.Label, bucketToAdd.AccessKey, bucketToAdd.Secret);
            Node bucketAsNode = new Node(bucket, NodeLocation.Unused);
            bucketAsNode.PropertyChanged += Node_PropertyChanged;
            bucketAsNode.Disposed += Node_Disposed;

            // Adding states
            lock (m_DrivesLock)
            {
                ConnectedStorage.Add(bucket);
            }
            Unused.Add(bucketAsNode);
        }

        private void UpdateBucket(LocalS3Bucket bucketToUpdate)
        {
            // Updates only a storage with this identifier that is a Bucket; anything else is left
            // untouched.
            Bucket bucket = ConnectedStorage.FirstOrDefault(storage => storage.Identifier == bucketToUpdate.Id) as Bucket;
            if (bucket != null)
            {
                bucket.UpdateBucket(bucketToUpdate.Address, bucketToUpdate.Location, bucketToUpdate.OptionalPath, bucketToUpdate.Label, bucketToUpdate.AccessKey, bucketToUpdate.Secret);
            }
        }

        /// <summary>
        /// Removes each bucket storage whose identifier is not among the given buckets, along with
        /// its nodes in every list and its queued review. Passing null removes all buckets.
        /// </summary>
        private void RemoveBuckets(List<LocalS3Bucket> localS3Buckets = null)
        {
            localS3Buckets = localS3Buckets ?? new List<LocalS3Bucket>();

            List<IStorage> bucketsToRemove = (from storage in ConnectedStorage
                                              where storage is Bucket
                                              where !localS3Buckets.Any(bucket=>bucket.Id == storage.Identifier)
                                              select storage).ToList();
        
            if (bucketsToRemove != null)
            {
                foreach (Bucket bucketToRemove in bucketsToRemove)
                {
                    lock (m_DrivesLock)
                    {
                        ConnectedStorage.Remove(bucketToRemove);
                    }
                    Unused.RemoveWhere(node=>node.Storage.Identifier == bucketToRemove.Identifier);
                    Sources.RemoveWhere(node=>node.Storage.Identifier == bucketToRemove.Identifier);
                    Destinations.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier); 
                    TransferReviews.RemoveWhere(node => node.Storage.Identifier == bucketToRemove.Identifier);
                }
            }
        }

        #endregion
        /// <summary>
        /// Detaches all three handlers from the previous detector and disposes it before building a
        /// new one, so drive events from the old instance no longer reach this engine.
        /// </summary>
        private void StartDriveDetectorThread()
        {
            if (m_DriveDetectorThread != null)
            {
                m_DriveDetectorThread.DriveAdded -= m_DriveDetectorThread_DriveAdded;
                m_DriveDetectorThread.DriveRemoved -= m_DriveDetectorThread_DriveRemoved;
				m_DriveDetectorThread.DriveChanged -= m_DriveDetectorThread_DriveChanged;
                m_DriveDetectorThread?.Dispose();
            }
            m_DriveDetectorThread = new DriveDetectorThread();
            m_DriveDetectorThread.DriveAdded += m_DriveDetectorThread_DriveAdded;
            m_DriveDetectorThread.DriveRemoved += m_DriveDetectorThread_DriveRemoved;
			m_DriveDetectorThread.DriveChanged += m_DriveDetectorThread_DriveChanged;
        }
    }
}
