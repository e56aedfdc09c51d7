using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Reports the client, its pincodes and the transfers' progress to Connect; calls are queued
    /// and sent by a worker.
    /// </summary>
    public interface IConnectController
    {
        Pincode Pincode { get; set; }

        event EventHandler PincodeChangedEvent;

        void GetPincode();

        void DeletePincodes();

        void CreateClient(string appName, string name, Guid uuid, string productKey, string releaseTypeOrCustomUrl);

        void UpdateClient(string name, bool enabled = true);

        void CreateTransfersGroup(TransferGroupCreate transferGroupCreate);

        void UpdateTransfer(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, int transferIndex, TransferStatus state);

        void RevokeAllSubscribersAccess();

        bool CancelTransfers();
    }
}
