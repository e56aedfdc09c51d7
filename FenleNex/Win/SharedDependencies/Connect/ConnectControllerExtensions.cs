using Resources.Types;
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Joins the transfer's JobStatus to the TransferStatus Connect is sent.
    /// </summary>
    public static class ConnectControllerExtensions
    {
        /// <summary>
        /// UpdateTransfer for a Transfer's status; the waiting states (DEFAULT, QUEUED, PENDING,
        /// RUNNING) are PENDING, and COMPLETED is SUCCEEDED.
        /// </summary>
        public static void UpdateTransfer(this IConnectController connectController, Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, int transferIndex, JobStatus state)
        {
            connectController.UpdateTransfer(uuid, description, totalSize, uploadSize, uploadSpeed, timeRemaining, transferIndex, ToTransferStatus(state));
        }

        private static TransferStatus ToTransferStatus(JobStatus state)
        {
            switch (state)
            {
                case JobStatus.INDEXING:
                    return TransferStatus.INDEXING;
                case JobStatus.PROCESSING:
                    return TransferStatus.PROCESSING;
                case JobStatus.PAUZED:
                    return TransferStatus.PAUSED;
                case JobStatus.COMPLETED:
                    return TransferStatus.SUCCEEDED;
                case JobStatus.COMPLETEDWITHWARNINGS:
                    return TransferStatus.COMPLETED_WITH_WARNINGS;
                case JobStatus.FAILED:
                    return TransferStatus.FAILED;
                case JobStatus.CANCELED:
                    return TransferStatus.CANCELED;
                default:
                    return TransferStatus.PENDING;
            }
        }
    }
}
