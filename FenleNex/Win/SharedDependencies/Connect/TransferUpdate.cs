/*
 * Holds one transfer's progress and state as a value that cannot change after construction: the
 * constructor sets every property and none has a setter, so a new state needs a new instance.
 */
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// One transfer's progress and state; the transfer index numbers the updates in order.
    /// </summary>
    public class TransferUpdate
    {
        public Guid Uuid { get; }

        public string Description { get; }

        public long TotalSize { get; }

        public long UploadSize { get; }

        public long UploadSpeed { get; }

        public long TimeRemaining { get; }

        public int TransferIndex { get; }

        public TransferStatus State { get; }

        /// <summary>
        /// Four long arguments follow each other, so swapping two of them still compiles; callers
        /// must keep this order.
        /// </summary>
        public TransferUpdate(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, int transferIndex, TransferStatus state)
        {
            Uuid = uuid;
            Description = description;
            TotalSize = totalSize;
            UploadSize = uploadSize;
            UploadSpeed = uploadSpeed;
            TimeRemaining = timeRemaining;
            TransferIndex = transferIndex;
            State = state;
        }
    }
}
