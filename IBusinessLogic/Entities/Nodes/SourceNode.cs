/*
 * SourceNode takes a snapshot of a node for a transfer, copying identity, labels, paths and
 * storage from either a Node or a DestinationNode. While the transfer runs, callers raise
 * StateToNotify, and the setter lets it move only toward worse outcomes. NotifyDone then checks a
 * setting and the OS version, builds a title from NotificationName and a status from
 * NotificationStatusDescription, and sends a notification. Errors while sending are logged and not
 * rethrown.
 */
using System;
using System.Reflection;
using BrateNix;
using HedgeWPF.Utilities.Notification;
using IBusinessLogic.Entities.Node;
using IBusinessLogic.Entities.WorkFlow;
using log4net;
using Utilities;

namespace IBusinessLogic.Entities.Nodes
{
    public class SourceNode : INode
    {
        private NodeNotifyingState m_StateToNotify;
        private static readonly ILog m_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Storage.IStorage Storage { get; }

        public Guid Identifier { get; private set; }
        public Guid ConnectIdentifier { get; private set; }
        public string[] Paths { get; set; }
        public string CommonPath { get; private set; }
        public string DisplayLabel { get; private set; }
        public NodeType NodeType { get; set; }
        public string StandardLabel { get; private set; }
        public bool IsStandardLabel { get; private set; }
        public string CalculatedLabel { get; private set; }
        public WorkFlowCopy WorkFlow { get; private set; }
        public CustomDateTime CreationTime { get; private set; }

        public NodeNotifyingState StateToNotify
        {
            get => m_StateToNotify; 
            set
            {
                // NONE and FAILED are always taken; COMPLETED only replaces NONE; WARNINGS only
                // replaces NONE or COMPLETED; anything else is ignored. For example, setting
                // COMPLETED, then WARNINGS, then COMPLETED leaves WARNINGS.
                switch (value)
                {
                    case NodeNotifyingState.NONE:
                    case NodeNotifyingState.FAILED:
                        m_StateToNotify = value;
                        break;
                    case NodeNotifyingState.COMPLETED when m_StateToNotify == NodeNotifyingState.NONE:
                        m_StateToNotify = value;
                        break; 
                    case NodeNotifyingState.WARNINGS when m_StateToNotify is NodeNotifyingState.NONE or NodeNotifyingState.COMPLETED:
                        m_StateToNotify = value;
                        break;
                }
            }
        } 

        public SourceNode(Node node)
        {
            // A node without storage throws here, before any other property is set.
            Storage = node.Storage ?? throw new ArgumentNullException("Node is null");

            Identifier = node.Identifier;
            CreationTime = node.LocationSet;
            DisplayLabel = node.DisplayLabel;
            StandardLabel = node.StandardLabel;
            CalculatedLabel = node.CalculatedSourceLabel;
            // When this is true, NotificationName builds the title from the node type rather than
            // returning DisplayLabel as it is.
            IsStandardLabel = node.DisplayLabel == node.StandardLabel;
            NodeType = node.NodeType;
            Paths = node.Paths;
            CommonPath = node.CommonPath;
            // Every instance gets a fresh value, so two SourceNodes built from one Node share
            // Identifier but differ here.
            ConnectIdentifier = Guid.NewGuid();

            if (NodeType == NodeType.ROOT)
            {
                // For a root, the single path becomes the storage name in place of the node's own
                // paths.
                Paths = new string[] { node.Storage.Name };
            }

            WorkFlow = WorkFlowHelper.WithDefaultPatterns(node.WorkFlow.DeepCopy());
        }

        /// <summary>
        /// ConnectIdentifier stays Guid.Empty, WorkFlow stays null and IsStandardLabel stays false,
        /// so NotificationName returns DisplayLabel for nodes built here.
        /// </summary>
        public SourceNode(DestinationNode destinationNode, String finalDestinationPath)
        {
            CreationTime = destinationNode.CreationTime;
            Identifier = destinationNode.Identifier;
            DisplayLabel = destinationNode.DisplayLabel;
            NodeType = NodeType.FOLDER;
            Paths = new string[] { finalDestinationPath };
            Storage = destinationNode.Storage;
        }

        public void NotifyDone()
        {
            // Both the setting and an OS of at least Win11_21H2 are required, or nothing is sent.
            if (SettingProvider.Instance.GetSetting("NotificationEnabled").GetValue<bool>() && SettingProvider.Instance.OSVersion >= Windows.Win11_21H2)
            {
                ProcessTransferFinishedNotification();
            }
        }

        private void ProcessTransferFinishedNotification()
        {
            try
            {
                // A node whose state is still NONE sends nothing, so StatusDescription is never
                // empty when sent.
                if (StateToNotify != NodeNotifyingState.NONE)
                {
                    NotificationHelper.SendNotification(SettingProvider.Instance.OSVersion, "Hedge", NotificationName, NotificationStatusDescription, new Uri(SettingProvider.Instance.CompleteLogoPath));
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error("Exception occured while trying to send a notification: " + ex.Message);
            }
        }

        public string NotificationName
        {
            get
            {
                if (!IsStandardLabel)
                {
                    return DisplayLabel;
                }

                switch (NodeType)
                {
                    case NodeType.ROOT:
                        return string.IsNullOrEmpty(DisplayLabel) ? Storage.VolumeName : DisplayLabel;
                    case NodeType.FILE:
                        // Keeps the text after the last backslash, so "D:\Card\clip.mov" gives
                        // "clip.mov". With no backslash, LastIndexOf gives -1, the start is 0 and
                        // the whole path is kept.
                        return string.IsNullOrEmpty(DisplayLabel) ? Paths[0].Substring(Paths[0].LastIndexOf("\\") + 1) ?? "" : DisplayLabel;
                    case NodeType.FOLDER:
                        // The same cut as for a file, so "D:\Shoot" gives "Shoot".
                        return string.IsNullOrEmpty(DisplayLabel) ? Paths[0].Substring(Paths[0].LastIndexOf("\\") + 1) ?? "" : DisplayLabel;
                    case NodeType.FILECOLLECTION:
                    case NodeType.FOLDERCOLLECTION:
                    case NodeType.MIXEDCOLLECTION:
                        return DisplayLabel;
                    default:
                        return string.Empty;
                }
            }
        }

        private string NotificationStatusDescription
        {
            get
            {
                switch (StateToNotify)
                {
                    case NodeNotifyingState.COMPLETED: return "Completed";
                    case NodeNotifyingState.WARNINGS: return "Warnings";
                    case NodeNotifyingState.FAILED: return "Failed";
                    // NONE and any other state give an empty status.
                    default: return string.Empty;
                }
            }
        }
    }
}
