using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// What the writer of one destination needs: the target path of each process it writes (by
    /// process index), its byte total and limit, its storage, progress and extra checksums.
    /// </summary>
    public class DestinationTransferInformation
    {
        /// <summary>
        /// A transfer limit below 0 means no limit. checkForFilesPaths makes the writer create the
        /// folder of each file, for files sorted into folders that no process creates.
        /// </summary>
        public DestinationTransferInformation(Dictionary<long, string> processList, long totalBytesToProcess, long transferLimit, IStorage storage, IProgress<ByteProgress> writeProgress, IProgress<ByteProgress> verificationProgress, List<HashTypeEnum> legacyChecksums, int index, bool checkForFilesPaths)
        {
            ProcessList = processList;
            TotalBytesToProcess = totalBytesToProcess;
            TransferLimit = transferLimit;
            Storage = storage;
            WriteProgress = writeProgress;
            VerificationProgress = verificationProgress;
            LegacyChecksums = legacyChecksums;
            Index = index;
            CheckForFilesPaths = checkForFilesPaths;
        }

        public Dictionary<long, string> ProcessList { get; private set; }

        public long TotalBytesToProcess { get; private set; }

        public long TransferLimit { get; private set; }

        public IStorage Storage { get; private set; }

        public IProgress<ByteProgress> WriteProgress { get; private set; }

        public IProgress<ByteProgress> VerificationProgress { get; set; }

        public List<HashTypeEnum> LegacyChecksums { get; private set; }

        /// <summary>
        /// The destination's position among the destinations of the run.
        /// </summary>
        public int Index { get; private set; }

        public bool CheckForFilesPaths { get; private set; }
    }
}
