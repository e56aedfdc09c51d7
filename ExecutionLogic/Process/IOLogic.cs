using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using BrateNix;
using ExecutionLogic.DataModels;
using FenleNex.Win.SharedDependencies.MHL;
using FenleNex.Win.SharedDependencies.MHL.Data;
using FenleNex.Win.SharedDependencies.MHL.Tools;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;
using IBusinessLogic.Entities.BlackWhiteList;
using IBusinessLogic.Entities.BufferSize;
using IBusinessLogic.Entities.FileSystem;
using IBusinessLogic.Entities.Filter;
using IBusinessLogic.Entities.Hash;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Exceptions;
using Resources.Types;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// The file work the transfer engine shares: settings for a run, indexing a source, hashing,
    /// judging failures and turning the processors' results into process results.
    /// </summary>
    public static class IOLogic
    {
        private const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
        private const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);
        private const int ERROR_BAD_NETPATH = unchecked((int)0x80070035);
        private const int ERROR_UNEXP_NET_ERR = unchecked((int)0x8007003B);
        private const int ERROR_NETNAME_DELETED = unchecked((int)0x80070040);
        private const int ERROR_BAD_NET_NAME = unchecked((int)0x80070043);
        private const int ERROR_FILE_EXISTS = unchecked((int)0x80070050);
        private const int ERROR_ALREADY_EXISTS = unchecked((int)0x800700B7);
        private const int ERROR_NETWORK_UNREACHABLE = unchecked((int)0x800704CF);

        #region Settings

        /// <summary>
        /// The I/O and hashing settings as they are now; written files always get their source's
        /// times and attributes.
        /// </summary>
        public static FileIOParameters GetCurrentIOParameters()
        {
            var ioParameters = SettingProvider.Instance.GetSetting("IOParameters");
            var hashing = SettingProvider.Instance.GetSetting("Hashing");

            return new FileIOParameters
            {
                BufferSize = ioParameters.GetValue<int>("BufferSize"),
                UseAsyncIORead = ioParameters.GetValue<bool>("AsyncIORead"),
                UseReadCache = ioParameters.GetValue<bool>("ReadCache"),
                UseWriteCache = ioParameters.GetValue<bool>("WriteCache"),
                UseReadHashing = hashing.GetValue<bool>("ReadHashing"),
                UseWriteHashing = hashing.GetValue<bool>("WriteHashing"),
                HashType = hashing.GetValue<HashTypeEnum>("HashType"),
                WriteFileAttributes = true
            };
        }

        /// <summary>
        /// The rules hold no entries of their own, so they give their default buffer size for
        /// cached or uncached I/O.
        /// </summary>
        public static BufferSizeRules GetBufferSizeRules(bool useCache)
        {
            return new BufferSizeRules(useCache);
        }

        /// <summary>
        /// The buffer size for the process's file; anything else counts as an empty file.
        /// </summary>
        public static int GetOptimalBufferSize(IProcess process, BufferSizeRules bufferSizeRules)
        {
            long size = 0;
            if (process is ProcessFile)
            {
                size = (process as ProcessFile).FileInformation.Size;
            }
            else if (process is ProcessVerify)
            {
                size = (process as ProcessVerify).FileInformation.Size;
            }

            return bufferSizeRules.GetOptimalBufferSize(size);
        }

        #endregion
        #region Hashing

        public static HashAlgorithm GetHashAlgoritm(HashTypeEnum hashType)
        {
            switch (hashType)
            {
                case HashTypeEnum.XXHASH:
                    return new XxHash64Algorithm();
                default:
                    throw new NotSupportedException($"Hash type {hashType} can not be calculated");
            }
        }

        /// <summary>
        /// Adds count bytes of buffer to the hash; finalBlock ends it.
        /// </summary>
        public static void CalculateHash(HashAlgorithm hashAlgorithm, byte[] buffer, int count, bool finalBlock)
        {
            if (finalBlock)
            {
                hashAlgorithm.TransformFinalBlock(buffer, 0, count);
            }
            else
            {
                hashAlgorithm.TransformBlock(buffer, 0, count, null, 0);
            }
        }

        /// <summary>
        /// The ended hash in lower-case hex, e.g. "44bc2cf5ad770999" for xxHash64 of "abc".
        /// </summary>
        public static string DigestHash(HashAlgorithm hashAlgorithm, HashTypeEnum hashType)
        {
            return string.Concat(hashAlgorithm.Hash.Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// Gives each file the hash its source's ASC MHL history knows for hashType, and marks it
        /// modified when its size or write time no longer match the history.
        /// </summary>
        public static void EnhanceProcessListWithExistingHashTypes(Dictionary<string, MhlFileEntry> fileHashes, List<IProcess> processList, HashTypeEnum hashType)
        {
            string hashFormat = MhlHashFormat.FromHashType(hashType);

            foreach (ProcessFile processFile in processList.OfType<ProcessFile>())
            {
                MhlFileEntry fileEntry;
                string hash;
                if (fileHashes.TryGetValue(processFile.FileInformation.FullPath, out fileEntry) && fileEntry.Hashes.TryGetValue(hashFormat, out hash))
                {
                    processFile.Hash = hash;
                    processFile.Modified = fileEntry.Size != processFile.FileInformation.Size ||
                        (fileEntry.LastModificationDate.HasValue && !DatesEqualOnLowAccuracy(fileEntry.LastModificationDate.Value.ToUniversalTime(), processFile.FileInformation.LastWriteTimeUtc));
                }
            }
        }

        #endregion
        #region Indexing

        /// <summary>
        /// Lists the source's folders and files as processes: the common folder of its paths
        /// first, then each folder followed by its files and then its subfolders. Items on the
        /// workflow's ignore list are left out; items its filter rules reject are listed as
        /// filtered, and a filtered folder's content is not listed. An "ascmhl" folder is handed
        /// to mhlController instead of being listed. A cancel ends the list where it is.
        /// </summary>
        public static ProcessListWithSize BuildFileAndFolderQueue(SourceNode sourceNode, CancellationToken cancellationToken, MhlController mhlController)
        {
            var storage = sourceNode.Storage;
            var workFlow = sourceNode.WorkFlow;
            var listWithSize = new ProcessListWithSize();

            string renamePattern = workFlow.GetRenamePattern(sourceNode.CalculatedLabel, sourceNode.StandardLabel, sourceNode.CreationTime);
            string sortIntoFoldersFormat = workFlow.GetSortIntoFoldersFormat(sourceNode.CalculatedLabel, sourceNode.StandardLabel, sourceNode.CreationTime);
            bool flattenFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.Flatten;
            bool sortIntoFolders = workFlow.SortIntoFoldersIsUsed;
            // Flattened and sorted files do not land in their source folders, so those are not
            // created.
            bool addFolders = !flattenFolders && !sortIntoFolders;
            bool ignoreEmptyFolders = workFlow.IgnoreFoldersType == IgnoreFoldersType.Ignore;

            long index = 0;
            long fileCounter = 1;

            string root = storage.IsFolder(sourceNode.CommonPath) ? sourceNode.CommonPath : storage.GetDirectoryName(sourceNode.CommonPath);
            listWithSize.ProcessList.Add(new ProcessFolder(index++, root, root, storage.GetDirectoryInformation));

            // True when the file is listed to be copied.
            bool AddFile(string file)
            {
                if (IsIgnored(workFlow.BlackListFilter, Path.GetFileName(file), false))
                {
                    return false;
                }

                var processFile = new ProcessFile(index++, root, file, renamePattern, sortIntoFoldersFormat, fileCounter, flattenFolders, sortIntoFolders, storage.GetFileInformation);
                if (!workFlow.FilterRules.Pass(processFile.FileInformation))
                {
                    listWithSize.ProcessList.Add(new ProcessFilteredFile(processFile));
                    return false;
                }

                fileCounter++;
                listWithSize.ProcessList.Add(processFile);
                listWithSize.TotalSizeToProcess += processFile.FileInformation.Size;
                return true;
            }

            // True when a file below the folder is listed to be copied. An ignored empty folder
            // is left out once its content is known.
            bool AddFolder(string folder)
            {
                string folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
                if (folderName.Equals(AscMhlFile.FolderName, StringComparison.InvariantCultureIgnoreCase))
                {
                    mhlController.AddAscMhlFolder(folder);
                    return false;
                }

                if (IsIgnored(workFlow.BlackListFilter, folderName, true))
                {
                    return false;
                }

                int position = listWithSize.ProcessList.Count;
                var processFolder = new ProcessFolder(index++, root, folder, storage.GetDirectoryInformation);
                if (!workFlow.FilterRules.Pass(processFolder.DirectoryInformation))
                {
                    listWithSize.ProcessList.Add(new ProcessFilteredFolder(processFolder));
                    return false;
                }

                bool hasFiles = AddFolderContent(folder);
                if (addFolders && (hasFiles || !ignoreEmptyFolders))
                {
                    listWithSize.ProcessList.Insert(position, processFolder);
                }

                return hasFiles;
            }

            bool AddFolderContent(string folder)
            {
                string[] files;
                string[] directories;
                string[] invalidFiles;
                string[] invalidDirectories;
                string errorMessage;
                if (!storage.GetItemsFromDirectory(folder, out files, out directories, out invalidFiles, out invalidDirectories, out errorMessage, true))
                {
                    listWithSize.ProcessList.Add(new ProcessInvalidFolder(index++, folder, errorMessage));
                    return false;
                }

                bool hasFiles = false;
                foreach (string file in files.TakeWhile(file => !cancellationToken.IsCancellationRequested))
                {
                    hasFiles |= AddFile(file);
                }

                foreach (string invalidFile in invalidFiles)
                {
                    listWithSize.ProcessList.Add(new ProcessInvalidFile(index++, invalidFile, $"'{invalidFile}' can not be read"));
                }

                foreach (string invalidDirectory in invalidDirectories)
                {
                    listWithSize.ProcessList.Add(new ProcessInvalidFolder(index++, invalidDirectory, $"'{invalidDirectory}' can not be read"));
                }

                foreach (string directory in directories.TakeWhile(directory => !cancellationToken.IsCancellationRequested))
                {
                    hasFiles |= AddFolder(directory);
                }

                return hasFiles;
            }

            foreach (string path in sourceNode.Paths.TakeWhile(path => !cancellationToken.IsCancellationRequested))
            {
                if (path.TrimEnd('\\', '/') == root.TrimEnd('\\', '/'))
                {
                    AddFolderContent(root);
                }
                else if (storage.IsFolder(path))
                {
                    AddFolder(path);
                }
                else
                {
                    AddFile(path);
                }
            }

            return listWithSize;
        }

        /// <summary>
        /// Folders are matched by their name; files by name, name start, name end or extension.
        /// Case is ignored.
        /// </summary>
        private static bool IsIgnored(IReadOnlyList<IBlackList> blackList, string name, bool folder)
        {
            if (folder)
            {
                return blackList.OfType<FolderName>().Any(rule => name.Equals(rule.Value, StringComparison.InvariantCultureIgnoreCase));
            }

            return blackList.Any(rule =>
                (rule is FileName && name.Equals(rule.Value, StringComparison.InvariantCultureIgnoreCase)) ||
                (rule is WildCardStart && name.StartsWith(rule.Value, StringComparison.InvariantCultureIgnoreCase)) ||
                (rule is WildCardEnd && name.EndsWith(rule.Value, StringComparison.InvariantCultureIgnoreCase)) ||
                (rule is Extension && Path.GetExtension(name).TrimStart('.').Equals(rule.Value.TrimStart('.'), StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Orders processes by their index.
        /// </summary>
        public static int CompareProcesses(IProcess process1, IProcess process2)
        {
            return process1.Index.CompareTo(process2.Index);
        }

        #endregion
        #region Files and folders

        /// <summary>
        /// Creates the folder with the attributes it carries.
        /// </summary>
        public static void CreateDirectory(IDirectoryInformation directoryInformation)
        {
            Directory.CreateDirectory(directoryInformation.FullPath);
            File.SetAttributes(directoryInformation.FullPath, directoryInformation.Attributes);
        }

        /// <summary>
        /// Gives a written file its source's creation and write times and attributes.
        /// </summary>
        public static void SetFileAttributes(string path, IFileInformation fileInformation)
        {
            File.SetCreationTimeUtc(path, fileInformation.CreationTimeUtc);
            File.SetLastWriteTimeUtc(path, fileInformation.LastWriteTimeUtc);
            File.SetAttributes(path, fileInformation.Attributes);
        }

        /// <summary>
        /// How a copied file stands now: MISSING when gone, MODIFIED when its write time no longer
        /// is its source's, REJECTED when it does not hold the bytes written, else OK.
        /// </summary>
        public static PostTransferFileStatus GetPostTransferFileStatus(string destination, IFileInformation fileInformation, long bytesProcessed)
        {
            var destinationInformation = new FileInformation(destination);

            if (!destinationInformation.Exists)
            {
                return PostTransferFileStatus.MISSING;
            }

            if (!DatesEqualOnLowAccuracy(destinationInformation.LastWriteTimeUtc, fileInformation.LastWriteTimeUtc))
            {
                return PostTransferFileStatus.MODIFIED;
            }

            if (destinationInformation.Size != bytesProcessed)
            {
                return PostTransferFileStatus.REJECTED;
            }

            return PostTransferFileStatus.OK;
        }

        public static void AddFileInformationToProcessVerify(ProcessVerify processVerify)
        {
            processVerify.FileInformation = new FileInformation(processVerify.FileName);
        }

        /// <summary>
        /// True when the file is there with the expected size and write time.
        /// </summary>
        public static bool FileExistsAndNotModified(ProcessVerify processVerify)
        {
            return processVerify.FileInformation.Exists &&
                processVerify.FileInformation.Size == processVerify.ExpectedFileSize &&
                DatesEqualOnLowAccuracy(processVerify.FileInformation.LastWriteTimeUtc, processVerify.ExpectedModificationDate.ToUniversalTime());
        }

        /// <summary>
        /// Times less than 2 seconds apart count as equal, as file systems keep them differently.
        /// </summary>
        private static bool DatesEqualOnLowAccuracy(DateTime dateTime1, DateTime dateTime2)
        {
            return Math.Abs(dateTime1.Ticks - dateTime2.Ticks) < TimeSpan.TicksPerSecond * 2;
        }

        #endregion
        #region Failures and results

        /// <summary>
        /// Why a read (forSource) or a write failed; NoFailure when the exception tells nothing
        /// known. Its message and HResult come back too.
        /// </summary>
        public static CopyFileFailureReason GetFailureReasonByException(Exception exception, bool forSource, out string exceptionMessage, out int hResult)
        {
            exceptionMessage = exception.Message;
            hResult = exception.HResult;

            if (exception is OperationCanceledException)
            {
                return CopyFileFailureReason.CopyCanceled;
            }

            if (exception is TransferLimitException)
            {
                return CopyFileFailureReason.ABORTED;
            }

            if (exception is PathTooLongException)
            {
                return forSource ? CopyFileFailureReason.PATHTOOLONG : CopyFileFailureReason.DESTINATIONPATHTOOLONG;
            }

            if (exception is UnauthorizedAccessException)
            {
                return forSource ? CopyFileFailureReason.SOURCEREADERROR : CopyFileFailureReason.DESTINATIONLOCKED;
            }

            switch (exception.HResult)
            {
                case ERROR_SHARING_VIOLATION:
                case ERROR_LOCK_VIOLATION:
                    return forSource ? CopyFileFailureReason.SOURCEREADERROR : CopyFileFailureReason.DESTINATIONLOCKED;
                case ERROR_FILE_EXISTS:
                case ERROR_ALREADY_EXISTS:
                    return CopyFileFailureReason.DESTINATIONEXISTS;
                case ERROR_BAD_NETPATH:
                case ERROR_UNEXP_NET_ERR:
                case ERROR_NETNAME_DELETED:
                case ERROR_BAD_NET_NAME:
                case ERROR_NETWORK_UNREACHABLE:
                    return CopyFileFailureReason.AccessingNetworkShareFailed;
                default:
                    return CopyFileFailureReason.NoFailure;
            }
        }

        /// <summary>
        /// Turns the processors' results for one process into one result per destination, null
        /// where the destination does not take the process. A verification or a repair has one
        /// result. A copy's slots are: 0 read, 1 read hash, 2 source verification read, 3 its
        /// hash, then the source's legacy hashes; then per destination 0 write, 1 write hash, 2
        /// verification read, 3 its hash, then the destination's legacy hashes.
        /// </summary>
        public static IProcessResult[] ProcessIThreadProcessResults(Tuple<IProcess, IThreadProcessResult[]> result, bool useWriteHashing, int sourceLegacyChecksumCount, int destinationLegacyChecksumCount)
        {
            IProcess process = result.Item1;
            IThreadProcessResult[] threadResults = result.Item2;

            if (process is ProcessVerify)
            {
                return new IProcessResult[] { GetVerificationResult(process as ProcessVerify, threadResults) };
            }

            if (process is ProcessRepair)
            {
                return new IProcessResult[] { GetRepairResult(process as ProcessRepair, threadResults) };
            }

            int destinationCount = (threadResults.Length - 4 - sourceLegacyChecksumCount) / (4 + destinationLegacyChecksumCount);
            var processResults = new IProcessResult[destinationCount];

            for (int destination = 0; destination < destinationCount; destination++)
            {
                int slot = 4 + sourceLegacyChecksumCount + destination * (4 + destinationLegacyChecksumCount);

                if (process is ProcessFolder)
                {
                    processResults[destination] = GetCopyDirectoryResult(process as ProcessFolder, threadResults[slot]);
                }
                else if (process is ProcessFile)
                {
                    processResults[destination] = GetCopyFileResult(process as ProcessFile, threadResults, slot, useWriteHashing, sourceLegacyChecksumCount, destinationLegacyChecksumCount);
                }
            }

            return processResults;
        }

        private static IProcessResult GetCopyDirectoryResult(ProcessFolder processFolder, IThreadProcessResult writeResult)
        {
            if (writeResult is FolderProcessFailure)
            {
                var failure = writeResult as FolderProcessFailure;
                return new CopyDirectoryResultFailure(processFolder.DirectoryInformation, failure.Target, CopyDirectoryFailureReason.COPYERROR, failure.Message, failure.Exception.HResult);
            }

            var succes = writeResult as FolderProcessSucces;
            if (succes == null || succes.Skipped)
            {
                return null;
            }

            return new CopyDirectoryResultSucces(processFolder.DirectoryInformation, succes.Target);
        }

        /// <summary>
        /// A failed read, write or hash fails the copy, and so do differing hashes of the read,
        /// the write and both verification reads. The known hash counts only through the read
        /// hasher, which compares with it unless the file was modified.
        /// </summary>
        private static IProcessResult GetCopyFileResult(ProcessFile processFile, IThreadProcessResult[] threadResults, int slot, bool useWriteHashing, int sourceLegacyChecksumCount, int destinationLegacyChecksumCount)
        {
            var writeResult = threadResults[slot] as FileProcessResult;
            if (writeResult == null || (writeResult as FileProcessSucces)?.Skipped == true)
            {
                return null;
            }

            string[] legacyChecksums = destinationLegacyChecksumCount > 0
                ? threadResults.Skip(slot + 4).Take(destinationLegacyChecksumCount).Select(GetHash).ToArray()
                : threadResults.Skip(4).Take(sourceLegacyChecksumCount).Select(GetHash).ToArray();
            var hashValues = new HashValues(processFile.Hash, GetHash(threadResults[1]), useWriteHashing ? GetHash(threadResults[slot + 1]) : null, GetHash(threadResults[3]), GetHash(threadResults[slot + 3]), legacyChecksums);

            string message;
            int errorNumber;
            CopyFileFailureReason reason;

            // A failed read of the source, first while copying, then while verifying.
            var sourceReadFailure = (threadResults[0] as FileProcessFailure) ?? (threadResults[2] as FileProcessFailure);
            if (sourceReadFailure != null)
            {
                reason = GetFailureReasonByException(sourceReadFailure.Exception, true, out message, out errorNumber);
                return new CopyFileResultFailure(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed, reason == CopyFileFailureReason.NoFailure ? CopyFileFailureReason.SOURCEREADERROR : reason, true, message, errorNumber) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
            }

            var writeFailure = writeResult as FileProcessFailure;
            if (writeFailure != null)
            {
                // Without an exception the write stopped because its producer failed.
                if (writeFailure.Exception == null)
                {
                    return new CopyFileResultFailure(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed, CopyFileFailureReason.SOURCEREADERROR, true, writeFailure.Message) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
                }

                reason = GetFailureReasonByException(writeFailure.Exception, false, out message, out errorNumber);
                return new CopyFileResultFailure(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed, reason, false, message, errorNumber) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
            }

            var sourceHashResults = new[] { threadResults[1], threadResults[3] }.Concat(threadResults.Skip(4).Take(sourceLegacyChecksumCount));
            var destinationHashResults = new[] { useWriteHashing ? threadResults[slot + 1] : null, threadResults[slot + 3] }.Concat(threadResults.Skip(slot + 4).Take(destinationLegacyChecksumCount));
            var sourceHashFailure = sourceHashResults.OfType<HashProcessFailure>().FirstOrDefault();
            var destinationHashFailure = destinationHashResults.OfType<HashProcessFailure>().FirstOrDefault();
            var verificationReadFailure = threadResults[slot + 2] as FileProcessFailure;

            if (sourceHashFailure != null || destinationHashFailure != null || verificationReadFailure != null)
            {
                message = sourceHashFailure?.Message ?? destinationHashFailure?.Message ?? verificationReadFailure.Message;
                return new CopyFileResultFailure(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed, CopyFileFailureReason.TRANSFERVERIFICATIONFAILED, sourceHashFailure != null, message) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
            }

            var hashes = new[] { hashValues.CopyReadHash, hashValues.CopyWriteHash, hashValues.VerificationSourceHash, hashValues.VerificationDestinationHash };
            if (hashes.Where(hash => !string.IsNullOrEmpty(hash)).Distinct(StringComparer.InvariantCultureIgnoreCase).Count() > 1)
            {
                message = $"Hashes differ: read {hashValues.CopyReadHash}, write {hashValues.CopyWriteHash}, source verification {hashValues.VerificationSourceHash}, destination verification {hashValues.VerificationDestinationHash}";
                return new CopyFileResultFailure(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed, CopyFileFailureReason.TRANSFERVERIFICATIONFAILED, false, message) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
            }

            return new CopyFileResultSucces(processFile.FileInformation, writeResult.Target, writeResult.BytesProcessed) { HashValues = hashValues, LegacyChecksums = legacyChecksums };
        }

        /// <summary>
        /// Slots: 0 read, 1 hash. A file that changed since it was copied fails as modified, one
        /// that did not as a hash mismatch.
        /// </summary>
        private static IProcessResult GetVerificationResult(ProcessVerify processVerify, IThreadProcessResult[] threadResults)
        {
            var readResult = threadResults[0] as FileProcessResult;

            if (readResult is FileProcessFailure)
            {
                var readFailure = readResult as FileProcessFailure;
                var readReason = readFailure.Exception is OperationCanceledException
                    ? VerificationFailureReason.Canceled
                    : processVerify.FileInformation.Exists ? VerificationFailureReason.ReadError : VerificationFailureReason.Missing;
                return new VerificationResultFailure(readReason, readFailure.Message) { Source = processVerify.FileName, BytesProcessed = readFailure.BytesProcessed };
            }

            if (threadResults[1] is HashProcessFailure)
            {
                var hashFailure = threadResults[1] as HashProcessFailure;
                var hashReason = FileExistsAndNotModified(processVerify) ? VerificationFailureReason.HashMismatch : VerificationFailureReason.Modified;
                return new VerificationResultFailure(hashReason, hashFailure.Message) { Source = processVerify.FileName, Hash = hashFailure.Hash, BytesProcessed = readResult.BytesProcessed };
            }

            return new VerificationResultSucces() { Source = processVerify.FileName, Hash = GetHash(threadResults[1]), BytesProcessed = readResult.BytesProcessed };
        }

        /// <summary>
        /// Slots: 0 read, 1 hash, 2 write.
        /// </summary>
        private static IProcessResult GetRepairResult(ProcessRepair processRepair, IThreadProcessResult[] threadResults)
        {
            string source = processRepair.FileInformation.FullPath;

            if (threadResults[0] is FileProcessFailure)
            {
                return new RepairResultFailure(RepairFailureReason.SourceReadError, (threadResults[0] as FileProcessFailure).Message) { Source = source };
            }

            if (threadResults[1] is HashProcessFailure)
            {
                return new RepairResultFailure(RepairFailureReason.HashMismatch, (threadResults[1] as HashProcessFailure).Message) { Source = source };
            }

            if (threadResults[2] is FileProcessFailure)
            {
                return new RepairResultFailure(RepairFailureReason.WriteError, (threadResults[2] as FileProcessFailure).Message) { Source = source };
            }

            return new RepairResultSucces() { Source = source };
        }

        /// <summary>
        /// The hash a hasher came to, null when it did not hash.
        /// </summary>
        private static string GetHash(IThreadProcessResult threadResult)
        {
            return (threadResult as HashProcessResult)?.Hash;
        }

        #endregion

        /// <summary>
        /// xxHash64 with seed 0; the hash bytes are big-endian, as xxhsum and MHL show them.
        /// </summary>
        private class XxHash64Algorithm : HashAlgorithm
        {
            private readonly XxHash64 m_XxHash64 = new XxHash64();

            public XxHash64Algorithm()
            {
                HashSizeValue = 64;
            }

            public override void Initialize()
            {
                m_XxHash64.Reset();
            }

            protected override void HashCore(byte[] array, int ibStart, int cbSize)
            {
                m_XxHash64.Append(new ReadOnlySpan<byte>(array, ibStart, cbSize));
            }

            protected override byte[] HashFinal()
            {
                return m_XxHash64.GetCurrentHash();
            }
        }
    }
}
