using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// What the reader of a run needs: the processes to read, their total size, the storage they
    /// are on and the extra checksums taken of them.
    /// </summary>
    public class SourceReadInformation
    {
        public SourceReadInformation(Queue<IProcess> processQueue, long totalBytesToProcess, IStorage storage, List<HashTypeEnum> legacyChecksums, IProgress<ByteProgress> readProgress)
        {
            ProcessQueue = processQueue;
            TotalBytesToProcess = totalBytesToProcess;
            Storage = storage;
            LegacyChecksums = legacyChecksums;
            ReadProgress = readProgress;
        }

        public Queue<IProcess> ProcessQueue { get; private set; }

        public long TotalBytesToProcess { get; private set; }

        public IStorage Storage { get; private set; }

        public List<HashTypeEnum> LegacyChecksums { get; private set; }

        /// <summary>
        /// May be null when nobody follows the reading.
        /// </summary>
        public IProgress<ByteProgress> ReadProgress { get; private set; }
    }
}
