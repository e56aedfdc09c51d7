/*
 * Describes one file to check against recorded values: the expected size, modification date, hash
 * and hash type are fixed at construction. FileInformation stays null until a caller assigns it.
 */
#region

using System;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Process;
using Resources.Types;

#endregion

namespace ExecutionLogic.Process
{
    public class ProcessVerify : IProcess
    {
        public ProcessVerify(long index, string fileName, string extension, long expectedFileSize,
                             DateTime expectedModificationDate, string expectedHash, HashTypeEnum hashType)
        {
            Index = index;
            FileName = fileName;
            Extension = extension;
            ExpectedFileSize = expectedFileSize;
            ExpectedModificationDate = expectedModificationDate;
            ExpectedHash = expectedHash;
            HashType = hashType;
        }

        public long Index { get; }
        public string FileName { get; }
        public string Extension { get; }
        public long ExpectedFileSize { get; }
        public DateTime ExpectedModificationDate { get; }
        public string ExpectedHash { get; }
        public HashTypeEnum HashType { get; }

        /// <summary>
        /// Settable, unlike the expected values, so the actual file details can be attached once
        /// found; it uses the concrete FileInformation type, not IFileInformation.
        /// </summary>
        public FileInformation FileInformation { get; set; }
    }
}
