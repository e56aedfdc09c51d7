using System;
using System.Linq;
using ExecutionLogic.Process;

namespace ExecutionLogic.Sidecar
{
    /// <summary>
    /// What the MHL of a destination lists for one copied file: where it was written, its size,
    /// dates and hash.
    /// </summary>
    public class SidecarMHL
    {
        public SidecarMHL(CopyFileResultSucces result)
        {
            Destination = result.Destination;
            Size = result.FileInformation.Size;
            CreationTimeUtc = result.FileInformation.CreationTimeUtc;
            LastWriteTimeUtc = result.FileInformation.LastWriteTimeUtc;
            HashDate = DateTime.UtcNow;

            // The destination's own hashes come first; for a successful copy they match the
            // source's.
            Hash = new[]
            {
                result.HashValues.VerificationDestinationHash,
                result.HashValues.CopyWriteHash,
                result.HashValues.CopyReadHash,
                result.HashValues.CheckpointHash
            }.FirstOrDefault(hash => !string.IsNullOrEmpty(hash));
        }

        public string Destination { get; private set; }

        public long Size { get; private set; }

        public DateTime CreationTimeUtc { get; private set; }

        public DateTime LastWriteTimeUtc { get; private set; }

        public DateTime HashDate { get; private set; }

        /// <summary>
        /// Null when the copy took no hash.
        /// </summary>
        public string Hash { get; private set; }
    }
}
