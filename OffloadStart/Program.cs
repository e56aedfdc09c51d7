using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BrateNix;
using BusinessLogic.Engine;
using ExecutionLogic.Process;
using FenleNex.Win.SharedDependencies.Connect;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Exceptions;
using Resources.Types;
using Utilities.ExtendedClasses;
using Utilities.FileSystem;

namespace OffloadStart
{
    /// <summary>
    /// Does what the main window does for one offload: loads the drives, sets a source folder and
    /// destination folders, checks that the transfer can start, starts it and waits until the
    /// engine's jobs have ended, then prints each transfer's outcome.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: OffloadStart.exe SOURCE DESTINATION [DESTINATION ...]");
                return 2;
            }

            Console.WriteLine($"{SettingProvider.Instance.AppName} offload");
            var engine = SFIEngineProvider.Instance;
            engine.LoadDrives(false);
            while (!engine.DrivesLoaded)
            {
                Thread.Sleep(100);
            }

            try
            {
                Drop(engine, engine.Sources, args[0]);
                foreach (var destination in args.Skip(1))
                {
                    Drop(engine, engine.Destinations, destination);
                }
            }
            catch (InvalidNodeException e)
            {
                Console.WriteLine($"Refused: {e.Reason} {e.Name}");
                return 1;
            }

            var blocking = engine.ValidateTransferPossible();
            if (blocking != null)
            {
                Console.WriteLine($"Cannot transfer: {blocking.GetUserMessage()}");
                return 1;
            }

            Print("Source", engine.Sources);
            Print("Destination", engine.Destinations);

            // The engine subscribes to each transfer before it lists it, so this handler runs after
            // the engine's: a transfer counts as ended once the engine has queued its verification.
            var ended = new ConcurrentDictionary<ITransfer, bool>();
            engine.Transfers.CollectionChanged += (sender, e) =>
            {
                foreach (var transfer in e.NewItems?.Cast<ITransfer>() ?? Enumerable.Empty<ITransfer>())
                {
                    transfer.ExecutionEvent += (job, args) =>
                    {
                        if (transfer.EndTime != null)
                        {
                            ended[transfer] = true;
                        }
                    };
                }
            };
            engine.Transfer();
            while (engine.Transfers.Any(transfer => !ended.ContainsKey(transfer)) || engine.TransfersOrRepairsInProgressOrWaiting || engine.VerificationInProgress)
            {
                Thread.Sleep(200);
            }

            foreach (var transfer in engine.Transfers)
            {
                var filtered = transfer.ProcessResults.Count(result => (result as CopyFileResultFailure)?.Reason == CopyFileFailureReason.FILTEREDFILE || (result as CopyDirectoryResultFailure)?.Reason == CopyDirectoryFailureReason.FILTEREDFOLDER);
                var reason = (transfer.Status == JobStatus.Cancelled || transfer.Status == JobStatus.Failed) && !string.IsNullOrEmpty(transfer.GetErrorDescription()) ? $" ({transfer.GetErrorDescription()})" : string.Empty;
                var log = (transfer as ExecutionLogic.Job.Transfer)?.TransferLogFileName;
                Console.WriteLine($"{transfer.FinalDestinationRoot}: {transfer.Status}{reason}, {transfer.ProcessResults.OfType<CopyFileResultSucces>().Count()} files copied, {transfer.ProcessResults.OfType<IProcessFailure>().Count() - filtered} failed, {filtered} filtered, log {(string.IsNullOrEmpty(log) ? "none" : log)}");
            }
            if (SettingProvider.Instance.GetSetting("Connect").GetValue<bool>("Enabled"))
            {
                // Like the window when it closes: what Connect still has queued is sent first.
                ConnectController.Instance.CancelTransfers();
            }
            return engine.Transfers.All(transfer => transfer.Status == Resources.Types.JobStatus.Done) ? 0 : 1;
        }

        /// <summary>
        /// There are no drive letters here, so each path becomes a node on the drive that holds it,
        /// which the engine then moves as if it were dragged there.
        /// </summary>
        private static void Drop(SFIEngineProvider engine, AsyncObservableCollection<Node> nodeList, string path)
        {
            // Without the trailing separator that the window's paths never have.
            var fullPath = Path.GetFullPath(path);
            fullPath = fullPath.Length > 1 ? fullPath.TrimEnd(Path.DirectorySeparatorChar) : fullPath;
            if (!fullPath.FileOrFolderExists())
            {
                throw new InvalidNodeException(InvalidReasonType.DoesNotExist, fullPath);
            }

            if (nodeList.Any(set => set.Paths?.Contains(fullPath) == true))
            {
                Console.WriteLine($"Skipped: {fullPath} is set already");
                return;
            }

            var drive = engine.ConnectedStorage.Where(storage => fullPath.StartsWith(storage.Name)).OrderByDescending(storage => storage.Name.Length).First();
            var node = new Node(drive, NodeLocation.Unused, new[] { fullPath });
            if (!engine.IsDropAllowed(nodeList, node, new[] { fullPath }))
            {
                throw new InvalidNodeException(InvalidReasonType.FileDestination, fullPath);
            }
            engine.HandleDroppedNode(nodeList, node, null);
        }

        /// <summary>
        /// Each node of the list as the window shows it: its label, then its paths, or the drive's
        /// root when the whole drive is set.
        /// </summary>
        private static void Print(string role, AsyncObservableCollection<Node> nodeList)
        {
            foreach (var node in nodeList)
            {
                Console.WriteLine($"{role}: {node.DisplayLabel} ({string.Join(", ", node.Paths ?? new[] { node.Storage.RootPath })})");
            }
        }
    }
}
