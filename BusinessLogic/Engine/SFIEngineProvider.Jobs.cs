using System.Collections.Generic;
using System.Linq;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace BusinessLogic.Engine
{
    public partial class SFIEngineProvider
    {
        /// <summary>
        /// Adds a verification of the transfer's copies to the plan that holds the transfer.
        /// </summary>
        private void CreateAndAddVerificationJob(ITransfer transferJob)
        {
            lock (m_ActivePlans)
            {
                IVerificationJob verificationJob = m_ActivePlans.First(plan => plan.Jobs.Contains(transferJob)).CreateVerificationJob(transferJob);
                if (verificationJob != null)
                {
                    verificationJob.ExecutionEvent += Job_ExecutionEvent;
                }
            }
        }

        /// <summary>
        /// Points at the first transfer that has not ended, or past the last one when all have.
        /// </summary>
        private void SetFirstActiveTransferIndex()
        {
            var index = Transfers.ToList().FindIndex(transfer => transfer.EndTime == null);
            FirstActiveTransferIndex = index < 0 ? Transfers.Count : index;
        }

        /// <summary>
        /// Reports a storage that became busy (transferring, verifying or repairing) and one that
        /// stopped being busy. The maps are keyed by the storage's identifier.
        /// </summary>
        private void SendDiskStateEvents(Dictionary<string, StorageProcessingState> previousStates, Dictionary<string, StorageProcessingState> currentStates)
        {
            foreach (var state in currentStates)
            {
                var wasBusy = previousStates != null && previousStates.TryGetValue(state.Key, out var previous) && IsBusy(previous);
                if (IsBusy(state.Value) && !wasBusy)
                {
                    var storage = ConnectedStorage.FirstOrDefault(s => s.Identifier == state.Key);
                    if (storage != null)
                    {
                        SendDiskBusyEvent(storage.RootPath);
                    }
                }
                else if (!IsBusy(state.Value) && wasBusy)
                {
                    SendDiskIdleEvent(state.Key);
                }
            }
        }

        private static bool IsBusy(StorageProcessingState state)
        {
            return state == StorageProcessingState.Transferring || state == StorageProcessingState.Verifying || state == StorageProcessingState.Repairing;
        }
    }
}
