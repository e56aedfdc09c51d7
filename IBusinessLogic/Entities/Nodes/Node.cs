/*
 * Models one selection on a storage: the whole storage, a file, a folder or a collection, placed
 * as unused, source or destination. It keeps the derived state consistent whenever its inputs
 * change. Setting Paths sets the node type, counts, common path, auto-destination path,
 * recent-item settings and an asynchronous byte total. Setting Location may clear the labels and
 * switch the storage's auto-destination on or off. Labels resolve in the order auto, custom,
 * standard, and the auto label comes from the workflow's label pattern. The node listens to its
 * storage and to the workflow's source-review fields, and Dispose and the WorkFlow setter remove
 * those handlers.
 */
using BrateNix;

using IBusinessLogic.Entities.Storage;

using LongPath;

using log4net;

using FenleNex.Win.SharedDependencies.StorageBrowserComponent;
using FenleNex.Win.SharedDependencies.StorageBrowserDialog;

using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Utilities.Collection;
using Utilities.FileSystem;
using Utilities.UserInterface;

using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Entities.Review;

using Path = LongPath.Path;
using CustomDateTime = IBusinessLogic.Entities.Node.CustomDateTime;
using System.Diagnostics;

namespace IBusinessLogic.Entities.Nodes
{
    public class Node : INode, INotifyPropertyChanged, IDisposable
    {
        #region Elements

        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Each IndexCollection call replaces this source. A recalculation requested while indexing
        /// runs cancels it.
        /// </summary>
        private CancellationTokenSource m_CTS_SizeIndexing = null;

        /// <summary>
        /// This random seed is mixed into the hashed Identifier. It is regenerated when Paths,
        /// Location or a custom label changes, so Identifier changes with them.
        /// </summary>
        Guid m_Identifier = System.Guid.NewGuid();

        /// <summary>
        /// This is true while a source-name review field is being edited. During that time the
        /// CustomLabel setter keeps blank values and does not write back to the review. It is
        /// cleared once the label actually changes.
        /// </summary>
        bool m_EditingCustomLabelFromReview = false;

        string[] m_Paths;
        WorkFlowCopy m_WorkFlow;
        NodeLocation m_Location;
        long m_TotalBytesToProcess;
        NodeType m_NodeType;
        CustomDateTime m_LocationSet;
        string m_CustomLabel;
        bool m_SetCustomLabelWithoutGeneratingNewIdentifier = false;
        string m_AutoLabel;

        /// <summary>
        /// While this is true, a new size request only cancels the running index. The finishing run
        /// then starts the calculation again.
        /// </summary>
        bool m_IndexingInProgress = false;

        #endregion

        public IStorage Storage { get; }

        #region Constructors

        public Node(IStorage storage, NodeLocation location, string[] paths = null)
        {
            // Storage must be set before Paths, because the Paths setter reads Storage.Name and
            // queries the storage.
            Storage = storage;
            m_Location = location;
            LocationSet = new CustomDateTime();
            NotYetTransferred = true;

            // For sources and destinations, a selection in which every path is its own root
            // becomes null, which makes the node a ROOT. Other locations keep the paths as given.
            if (CollectionHelper.In(Location, NodeLocation.SOURCES, NodeLocation.DESTINATIONS) == false || paths == null || paths.All(path => Path.GetPathRoot(path).Equals(path)) == false)
                Paths = paths;
            else
                Paths = null;

            // needed for updating the AutoLabel when drive labels are changing
            Storage.PropertyChanged += Storage_PropertyChanged;
        }

        #endregion

        /// <summary>
        /// Removes the storage handler added in the constructor, then tells listeners the node is
        /// gone. The review-field handlers are removed only by the WorkFlow setter or
        /// UnSubscribeSourceReviewChanges.
        /// </summary>
        public void Dispose()
        {
            Storage.PropertyChanged -= Storage_PropertyChanged;
            Disposed?.Invoke(this, new EventArgs());
        }

        public event EventHandler Disposed;

        #region Hedge Properties

        public bool NotYetTransferred { get; set; }

        public int SelectedFileCount { get; private set; }
        public int SelectedFolderCount { get; private set; }

        public string CommonPath { get; private set; }

        public string[] Paths
        {
            get => m_Paths;
            set
            {
                m_Paths = value;

                // A single path equal to the storage name without its trailing backslash means the
                // whole storage, for example storage name D:\ with path D:, so it becomes null and
                // the node becomes a ROOT.
                if (m_Paths?.Length == 1 && m_Paths[0] == Storage.Name.TrimEnd('\\'))
                    m_Paths = null;

                // Only the multi-path checks fill these counts, so a single file or folder leaves
                // both at zero.
                int fileCount = 0;
                int folderCount = 0;

                // The checks run in order, so a multi-path selection with both files and folders
                // becomes MIXEDCOLLECTION before the file-only and folder-only cases are tried. If
                // no branch matches, NodeType keeps its previous value.
                if (m_Paths == null || m_Paths.Length == 0)
                    NodeType = NodeType.ROOT;
                else if (m_Paths.Length == 1 && Storage.ContainsFiles(m_Paths))
                    NodeType = NodeType.FILE;
                else if (m_Paths.Length == 1 && Storage.ContainsFolders(m_Paths))
                    NodeType = NodeType.FOLDER;
                else if (m_Paths.Length > 1 && Storage.ContainsFiles(m_Paths, out fileCount) && Storage.ContainsFolders(m_Paths, out folderCount))
                    NodeType = NodeType.MIXEDCOLLECTION;
                else if (m_Paths.Length > 1 && Storage.ContainsFiles(m_Paths, out fileCount))
                    NodeType = NodeType.FILECOLLECTION;
                else if (m_Paths.Length > 1 && Storage.ContainsFolders(m_Paths, out folderCount))
                    NodeType = NodeType.FOLDERCOLLECTION;

                SelectedFileCount = fileCount;
                SelectedFolderCount = folderCount;

                SetCommonPathFromSelectedItems();
                SetAutoDestinationPath();

                // For a single folder, the part after its root is stored as a recent source or
                // destination, for example Projects\A for D:\Projects\A.
                if (NodeType == NodeType.FOLDER)
                {
                    if (m_Location == NodeLocation.SOURCES)
                        SettingProvider.Instance.AddRecentSource(Paths[0].Substring(Path.GetPathRoot(Paths[0]).Length));
                    else if (m_Location == NodeLocation.DESTINATIONS)
                        SettingProvider.Instance.AddRecentDestination(Paths[0].Substring(Path.GetPathRoot(Paths[0]).Length));
                }

                // Not awaited here; the total arrives later through TotalBytesToCopy change
                // notifications.
                CalculateTotalBytesToProcessAsync();
                m_Identifier = Guid.NewGuid();

                NotifyPropertyChanged(nameof(StandardLabel));
                NotifyPropertyChanged(nameof(Paths));
            }
        }

        public WorkFlowCopy WorkFlow
        {
            get
            {
                return m_WorkFlow;
            }
            set
            {
                // Handlers are removed from the old workflow's review fields before the field is
                // replaced, so they never pile up. Then the auto label is rebuilt for the new
                // workflow.
                if (value != m_WorkFlow)
                {
                    // UNSUBSCRIBE TO ANY SOURCE REVIEW FIELD CHANGES
                    if (m_WorkFlow != null)
                        UnSubscribeSourceReviewChanges();

                    m_WorkFlow = value;

                    // SUBSCRIBE TO ANY SOURCE REVIEW FIELD CHANGES, IF A REVIEW BELONGS TO THE WORKFLOW
                    if (m_WorkFlow != null)
                        SubscribeSourceReviewChanges();

                    // AUTO LABEL
                    ApplyAutoLabel();
                }
            }
        }

        /// <summary>
        /// Initial auto setting of the .Enabled value of an autodestination is/should be enabled
        /// </summary>
        private void SetAutoDestinationEnabled(bool enabled)
        {
            // Auto-destination is on only when the caller asks for it and the
            // AutoDestinationEnabled setting is true.
            Storage.HedgeEnabled.AutoDestinationEnabled = enabled && SettingProvider.Instance.GetSetting("AutoDestinationEnabled").GetValue<bool>();
        }

        private void SetAutoDestinationPath()
        {
            // Only destinations with auto-destination on get a selected path: the first path
            // without its root, or an empty string for a ROOT node.
            if (Location == NodeLocation.DESTINATIONS && Storage.HedgeEnabled.AutoDestinationEnabled)
            {
                if (Paths?.Length > 0)
                    Storage.HedgeEnabled.SelectedPath = Paths[0].Substring(Path.GetPathRoot(Paths[0]).Length);
                else
                    Storage.HedgeEnabled.SelectedPath = string.Empty;
            }
        }

        public bool SelectedItemsValid
        {
            // False for a ROOT node, because Paths is null there.
            get { return Paths != null && Paths.All(item => Storage.FileOrFolderExists(item) == true); }
        }

        public long FilesToCopyCount
        {
            get { return Paths == null ? 0 : Paths.Sum(item => Storage.GetItemCountFromPath(item)); }
        }

        public NodeLocation Location
        {
            get
            {
                return m_Location;
            }
            set
            {
                if (m_Location != value)
                {
                    // Labels are cleared when moving to UNUSED or DESTINATIONS, and when moving
                    // from DESTINATIONS back to SOURCES.
                    bool fieldsShouldBeReset = (CollectionHelper.In(value, NodeLocation.UNUSED, NodeLocation.DESTINATIONS) || (value == NodeLocation.SOURCES && m_Location == NodeLocation.DESTINATIONS));
                    // Because && binds tighter than ||, this is true when leaving DESTINATIONS or
                    // when entering it from UNUSED or SOURCES. The next flag is true only for
                    // entering, so leaving DESTINATIONS switches auto-destination off.
                    bool searchForAutoDestination = (m_Location == NodeLocation.DESTINATIONS || CollectionHelper.In(m_Location, NodeLocation.UNUSED, NodeLocation.SOURCES) && value == NodeLocation.DESTINATIONS);
                    bool autoDestinationEnabled = CollectionHelper.In(m_Location, NodeLocation.UNUSED, NodeLocation.SOURCES) && value == NodeLocation.DESTINATIONS;

                    m_Location = value;
                    // A fresh timestamp marks when the node reached its new location. It is the
                    // time passed to the workflow label pattern.
                    LocationSet = new CustomDateTime();

                    if (searchForAutoDestination)
                        SetAutoDestinationEnabled(autoDestinationEnabled);

                    SetAutoDestinationPath();

                    m_Identifier = Guid.NewGuid();

                    // Sets AutoLabel to null and then CustomLabel to null. The custom-label change
                    // also pushes the recalculated source label into the review's source-name
                    // field.
                    if (fieldsShouldBeReset)
                        CustomLabel = AutoLabel = null;

                    if (NodeType == NodeType.FOLDER)
                    {
                        if (m_Location == NodeLocation.SOURCES)
                            SettingProvider.Instance.AddRecentSource(Storage.GetRelativePathFromRoot(Paths[0]));
                        else if (m_Location == NodeLocation.DESTINATIONS)
                            SettingProvider.Instance.AddRecentDestination(Storage.GetRelativePathFromRoot(Paths[0]));
                    }
                    // Moving between locations changes how the total is found: sources index their
                    // paths, while other locations use the storage's total data size.
                    CalculateTotalBytesToProcessAsync();
                }
            }
        }

        public void ShowInExplorer()
        {
            if (Storage is Drive)
            {
                // Uses the common path of the selection rather than the first path, so a
                // collection opens at the folder its items share.
                if (FileFolderHelper.FileOrFolderExists(CommonPath))
                    FileFolderHelper.ShowFileOrFolderInExplorer(CommonPath);
                else
                    System.Diagnostics.Process.Start("Explorer.exe", Storage.Name);
            }
            else if (Storage is Bucket)
            {
                StorageBrowserDialog.ShowDialog((Storage as Bucket).IndexRoot, FenleNex.Win.SharedDependencies.StorageBrowserComponent.Constants.ViewMode.Directory
                                                    , Storage.VolumeName, IconHelper.GetIconForFile(Assembly.GetEntryAssembly().Location));
            }
        }

        /// <summary>
        /// Holds -1 while a source index is running, then the indexed byte count.
        /// </summary>
        public long TotalBytesToCopy
        {
            get
            {
                return m_TotalBytesToProcess;
            }
            private set
            {
                m_TotalBytesToProcess = value;
                NotifyPropertyChanged(nameof(TotalBytesToCopy));
            }
        }

        public NodeType NodeType
        {
            get
            {
                return m_NodeType;
            }
            set
            {
                m_NodeType = value;
                NotifyPropertyChanged(nameof(NodeType));
            }
        }

        /// <summary>
        /// Write-only: setting it only raises a change notification and stores nothing.
        /// </summary>
        public bool AutoMoveToSource
        {
            set
            {
                NotifyPropertyChanged(nameof(AutoMoveToSource));
            }
        }

        public CustomDateTime LocationSet
        {
            get
            { return m_LocationSet; }
            set
            {
                m_LocationSet = value;
                NotifyPropertyChanged(nameof(LocationSet));
            }
        }

        #endregion

        #region Label properties

        /// <summary>
        /// The auto label wins over the custom label, and the custom label wins over the standard
        /// label. LabelType below follows the same order.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (string.IsNullOrEmpty(AutoLabel))
                {
                    if (string.IsNullOrEmpty(CustomLabel))
                        return StandardLabel;
                    return CustomLabel;
                }
                return AutoLabel;
            }
        }

        public LabelType LabelType
        {
            get
            {
                if (string.IsNullOrEmpty(AutoLabel))
                {
                    if (string.IsNullOrEmpty(CustomLabel))
                        return LabelType.STANDARD;
                    return LabelType.CUSTOM;
                }
                return LabelType.AUTO;
            }
        }

        public string LastCustomLabel { get; private set; }

        public string CustomLabel
        {
            get
            {
                return m_CustomLabel;
            }
            set
            {
                // Blank input clears the label, unless it comes from a review edit in progress,
                // where partial text is kept.
                if (string.IsNullOrWhiteSpace(value) && !m_EditingCustomLabelFromReview)
                    value = null;

                if (value != m_CustomLabel)
                {
                    // SetCustomLabelWithoutGeneratingNewIdentifier sets this flag, which keeps the
                    // current Identifier seed.
                    if (!m_SetCustomLabelWithoutGeneratingNewIdentifier)
                        m_Identifier = Guid.NewGuid();

                    // Keeps the value being replaced, including null.
                    LastCustomLabel = m_CustomLabel;
                    m_CustomLabel = value;

                    // Review-driven edits skip the write-back, which would otherwise feed the
                    // value back into the field that triggered ReviewField_PropertyChanged.
                    if (!m_EditingCustomLabelFromReview)
                        UpdateSourceReviewFieldSourceName();

                    NotifyPropertyChanged(nameof(CustomLabel));
                    NotifyPropertyChanged(nameof(LabelType));

                    m_EditingCustomLabelFromReview = false;
                }

            }
        }

        /// <summary>
        /// The flag is raised only around the setter call, so later label changes regenerate the
        /// seed again.
        /// </summary>
        public void SetCustomLabelWithoutGeneratingNewIdentifier(string customLabel)
        {
            m_SetCustomLabelWithoutGeneratingNewIdentifier = true;
            CustomLabel = customLabel;
            m_SetCustomLabelWithoutGeneratingNewIdentifier = false;
        }

        public string AutoLabel
        {
            get
            {
                return m_AutoLabel;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    value = null;

                if (value != m_AutoLabel)
                {
                    m_AutoLabel = value;

                    NotifyPropertyChanged(nameof(AutoLabel));
                    NotifyPropertyChanged(nameof(LabelType));
                }
            }
        }

        public string StandardLabel
        {
            get
            {
                // Destinations always show the volume name, whatever the selection.
                if (Location == NodeLocation.DESTINATIONS)
                    return Storage.VolumeName;

                switch (NodeType)
                {
                    case NodeType.ROOT:
                        return Storage.VolumeName;
                    case NodeType.FOLDER:
                        return Path.GetFileName(Paths[0]);
                    case NodeType.FILE:
                        return Path.GetFileName(Paths[0]);
                    case NodeType.FOLDERCOLLECTION:
                        // For example, 1 folder gives "1 folder" and 3 give "3 folders". A mixed
                        // set of 2 files and 1 folder gives "2 files & 1 folder".
                        return string.Format("{0} folder{1}", SelectedFolderCount, SelectedFolderCount == 1 ? "" : "s");
                    case NodeType.FILECOLLECTION:
                        return string.Format("{0} file{1}", SelectedFileCount, SelectedFileCount == 1 ? "" : "s");
                    case NodeType.MIXEDCOLLECTION:
                        return string.Format("{0} file{1} & {2} folder{3}", SelectedFileCount, SelectedFileCount == 1 ? "" : "s", SelectedFolderCount, SelectedFolderCount == 1 ? "" : "s");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Like DisplayLabel, but with no fallback to StandardLabel. Files and collections with no
        /// auto or custom label give an empty string.
        /// </summary>
        public string CalculatedSourceLabel
        {
            get
            {
                if (!string.IsNullOrEmpty(AutoLabel))
                    return AutoLabel;
                else if (!string.IsNullOrEmpty(CustomLabel))
                    return CustomLabel;
                else
                {
                    switch (NodeType)
                    {
                        case NodeType.ROOT:
                            return Storage.VolumeName;
                        case NodeType.FOLDER:
                            return Path.GetFileName(Paths[0]);
                        case NodeType.FILE:
                        case NodeType.FILECOLLECTION:
                        case NodeType.MIXEDCOLLECTION:
                        default:
                            return string.Empty;
                    }
                }
            }
        }

        // Initial source name field value when running LABEL APPLY
        // => When reviews sets eg source field "SourceName"
        public string AutoLabelSourceName
        {
            get
            {
                // A source-name review field is used only when its value is set and is not the
                // bare variable name itself. Otherwise the name comes from the first path or from
                // the volume.
                IReviewField sourceNameField = WorkFlow?.SourceReview?.Fields?.FirstOrDefault(reviewField => reviewField.Variable == SettingProvider.Instance.VAR_SOURCENAME && (reviewField as ReviewFieldString).Value != null && (reviewField as ReviewFieldString).Value != SettingProvider.Instance.VAR_SOURCENAME);
                if (sourceNameField != null)
                    return sourceNameField.ValueToString();

                switch (NodeType)
                {
                    case NodeType.FILE:
                    case NodeType.FOLDER:
                        return Path.GetFileName(Paths[0]);
                    case NodeType.ROOT:
                    case NodeType.FILECOLLECTION:
                    case NodeType.FOLDERCOLLECTION:
                    case NodeType.MIXEDCOLLECTION:
                    default:
                        return Storage.VolumeName;
                }
            }
        }

        private void ApplyAutoLabel()
        {
            // Without a workflow, the auto label is left as it is. With one, it is rebuilt from
            // the pattern, or cleared when the pattern is unused. The pattern receives
            // AutoLabelSourceName when it uses the source name, otherwise CalculatedSourceLabel.
            if (WorkFlow != null)
            {
                AutoLabel = WorkFlow.LabelPatternIsUsed ?
                                WorkFlowHelper.GetLabelPattern(
                                    WorkFlow,
                                    LocationSet,
                                    WorkFlowHelper.SourceNameUsedInLabelPattern(WorkFlow) ? AutoLabelSourceName : CalculatedSourceLabel)
                            : null;
            }
        }

        private async Task CalculateTotalBytesToProcessAsync()
        {
            // A call during indexing only cancels. IndexCollection sees the cancellation when it
            // finishes and calls this method again with the current paths and location.
            if (m_IndexingInProgress && m_CTS_SizeIndexing != null)
                m_CTS_SizeIndexing.Cancel();
            else
            {
                switch (Location)
                {
                    case NodeLocation.SOURCES:
                        switch (NodeType)
                        {
                            case NodeType.ROOT:
                            case NodeType.FOLDER:
                            case NodeType.FILE:
                            case NodeType.FILECOLLECTION:
                            case NodeType.FOLDERCOLLECTION:
                            case NodeType.MIXEDCOLLECTION:
                                // Every node type indexes its paths. For a ROOT node Paths is
                                // null, so the storage indexes from null.
                                await IndexCollection(Paths);
                                break;
                            default:
                                TotalBytesToCopy = 0;
                                break;
                        }
                        break;
                    case NodeLocation.UNUSED:
                    case NodeLocation.DESTINATIONS:
                        // Unused and destination nodes report the storage's total data size
                        // instead of indexing.
                        TotalBytesToCopy = Storage.TotalBytesOfData;
                        break;
                    default:
                        TotalBytesToCopy = 0;
                        break;
                }
            }
        }

        private async Task IndexCollection(string[] paths)
        {
            // The -1 tells listeners that a size is being computed before the await starts.
            TotalBytesToCopy = -1;
            m_CTS_SizeIndexing = new CancellationTokenSource();
            m_IndexingInProgress = true;

            var total = await Storage.IndexSize(paths, m_CTS_SizeIndexing);

            m_IndexingInProgress = false;

            // A cancelled run discards its result and starts over, so only a run that finishes
            // without a new request sets the final total.
            if (!m_CTS_SizeIndexing.IsCancellationRequested)
                TotalBytesToCopy = total;
            else
                CalculateTotalBytesToProcessAsync();
        }

        private void SetCommonPathFromSelectedItems()
        {
            if (Paths == null || Paths.Length == 0)
            {
                CommonPath = Storage.Name;
            }
            else
            {
                CommonPath = Storage.GetCommonPath(Paths);
            }
        }

        /// <summary>
        /// Location goes to UNUSED first, which clears the labels and the auto-destination.
        /// Clearing Paths then makes the node a ROOT, and clearing WorkFlow removes its review
        /// handlers.
        /// </summary>
        public void Reset()
        {
            Storage.IsNew = false;
            Location = NodeLocation.UNUSED;
            Paths = null;
            CustomLabel = null;
            AutoLabel = null;
            WorkFlow = null;
            NotYetTransferred = true;
        }

        public void ValidateCustomLabelAgainstStandardLabel(string customLabel)
        {
            // Entering the standard label as a custom label clears it, so LabelType goes back to
            // STANDARD.
            if (customLabel == StandardLabel)
                CustomLabel = null;
        }

        /// <summary>
        /// MD5 runs over the paths, sorted so that selection order does not matter, then over the
        /// seed's text. Equal sorted paths with the same seed give the same Identifier, and a new
        /// seed gives a new one.
        /// </summary>
        public Guid Identifier
        {
            get
            {
                using var md5 = MD5.Create();

                if (Paths != null)
                {
                    var list = Paths.ToList();
                    list.Sort();
                    list.ForEach(item =>
                    {
                        var bytes = System.Text.Encoding.Default.GetBytes(item);
                        md5.TransformBlock(bytes, 0, bytes.Length, null, 0);
                    });
                }

                md5.TransformFinalBlock(System.Text.Encoding.Default.GetBytes(m_Identifier.ToString()), 0, m_Identifier.ToString().Length);

                // The 16-byte hash, written as 32 hex digits, parses as a Guid.
                return new Guid(BitConverter.ToString(md5.Hash).Replace("-", string.Empty));
            }
        }
        #endregion

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This method is called by the individual set methods of the properties
        /// in order to generate the PropertyChanged event.
        /// The propertyName attribute is filled in by the compiler.
        /// </summary>
        /// <param name="propertyName">Name of the property used to notify listeners.</param>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every storage property change is passed on under its own name. Total-size changes also
        /// recalculate unused and destination nodes, and volume-name or optional-path changes
        /// refresh StandardLabel.
        /// </summary>
        private void Storage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Storage.TotalBytesOfData) && CollectionHelper.In(Location, NodeLocation.UNUSED, NodeLocation.DESTINATIONS))
                CalculateTotalBytesToProcessAsync();

            if (e.PropertyName.In(nameof(Storage.VolumeName), nameof(Bucket.OptionalPath)))
                NotifyPropertyChanged(nameof(StandardLabel));

            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Update the 'SOURCENAME' fieldm if present. For instance sourcenamed appears when source is a file
        /// </summary>
        private void UpdateSourceReviewFieldSourceName()
        {
            // Writes CalculatedSourceLabel into the review field whose variable is the source
            // name, if the workflow's source review has one.
            if (WorkFlow != null && WorkFlow.SourceReview != null)
            {
                WorkFlow.SourceReview.Fields.FirstOrDefault(field => field.Variable.Equals(SettingProvider.Instance.VAR_SOURCENAME))?.SetValue(CalculatedSourceLabel);
            }
        }

        /// <summary>
        /// Call it only for a workflow that is not yet subscribed, since each call adds one more
        /// handler per field.
        /// </summary>
        public void SubscribeSourceReviewChanges()
        {
            if (WorkFlow != null && WorkFlow.SourceReview != null)
                foreach (IReviewField field in WorkFlow.SourceReview.Fields)
                    field.PropertyChanged += ReviewField_PropertyChanged;
        }

        public void UnSubscribeSourceReviewChanges()
        {
            if (WorkFlow != null && WorkFlow.SourceReview != null)
                foreach (IReviewField field in WorkFlow.SourceReview.Fields)
                    field.PropertyChanged -= ReviewField_PropertyChanged;
        }

        /// <summary>
        /// With a label pattern, any review field change rebuilds the auto label. Without one, only
        /// source-name string fields act, and they become the custom label.
        /// </summary>
        private void ReviewField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (WorkFlow != null)
            {
                if (WorkFlow.LabelPatternIsUsed)
                    ApplyAutoLabel(); //for sourcename and labelpattern
                else
                {
                    // The custom label is changed directly from the review
                    if (sender is ReviewFieldString && (sender as IReviewField).Variable == SettingProvider.Instance.VAR_SOURCENAME)
                    {
                        m_EditingCustomLabelFromReview = (sender as ReviewFieldString).Editing;
                        // A value is taken while the field is being edited, or when it is non-null
                        // and differs from the standard label, so an echoed standard label sets no
                        // custom label.
                        if (m_EditingCustomLabelFromReview || ((sender as ReviewFieldString).Value != null && (sender as ReviewFieldString).Value.Equals(StandardLabel) == false))
                        {
                            CustomLabel = (sender as ReviewFieldString).Value;
                        }
                    }
                }
            }
        }
        #endregion

    }
}
