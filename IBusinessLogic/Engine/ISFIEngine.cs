/*
 * Declares the engine contract that callers program against. It covers node collections for
 * unused, source, destination and review entries, the list of transfers, drive loading and
 * ejecting, drop checks and handling, and starting, validating or cancelling transfers. Because it
 * extends INotifyPropertyChanged, implementers report changes to the read-only state they expose.
 * User prompts go out through UserAlertEvent. No behaviour is defined here, so ordering rules and
 * null handling belong to the implementation.
 */
using System;
using Utilities.ExtendedClasses;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.TransferStartFailureInformation;
using IBusinessLogic.Entities.Nodes;
using Resources.Types;

namespace IBusinessLogic.Engine
{
    /// <summary>
    /// An alert carries a title, a description, an array of button tuples and one opt-out tuple;
    /// the handler decides how to show them.
    /// </summary>
    public delegate void UserAlertEventHandler(object sender, string alertTitle, string alertDescription, Tuple<string, bool, Action>[] buttons, Tuple<bool, Action> alertOptOut);
    public interface ISFIEngine : INotifyPropertyChanged
    {
        event UserAlertEventHandler UserAlertEvent;

        DateTime Creation { get; }
        int NewTransfersCount { get; }
        int TransfersInInstanceCount { get; }
        AsyncObservableCollection<Node> Unused { get; }
        AsyncObservableCollection<Node> Sources { get; }
        AsyncObservableCollection<Node> Destinations { get; }
        AsyncObservableCollection<Node> TransferReviews { get; }
        AsyncObservableCollection<Node> ClipReviews { get; }
        bool TransferPossible { get; }
        bool TransfersInProgressOrWaitingForSourceNode(Guid Identifier);
        AsyncObservableCollection<ITransfer> Transfers { get; }
        Task CancelAllJobs();
        Node HandleDroppedNode(AsyncObservableCollection<Node> nodeList, Node droppedNode, string[] stringlist, string label = null);
        bool IsDropAllowed(AsyncObservableCollection<Node> nodeList, Node draggedNode, string[] stringlist);
        void LoadDrives(bool clearDrives);
        bool DrivesLoaded { get; }
        void Transfer(List<Guid> startList = null);
        void CancelNewTransfers();

        bool HasNewDrives { get; }
        void ResetNodes(string type = null);
        CanNotStartTransferInformation ValidateTransferPossible();
        void EjectDisks(bool ejectSources, bool ejectDestinations, bool ejectConnectedDisks);
        void EmptyProjectFolders();
        int FirstNewTransferIndex { get; }
        int FirstActiveTransferIndex { get; }
        EngineState EngineState { get; }
        void ResetSourcesAddedDate();
        Task UpdateS3Buckets();
    }
}
