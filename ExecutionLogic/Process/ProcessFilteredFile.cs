/*
 * Copies the index, name, relative path and file information of an existing ProcessFile into a
 * lighter IProcess item that leaves out the rename results, hash, modified flag and process
 * counter.
 */
#region

using IBusinessLogic.Entities.Process;
using FenleNex.Win.SharedDependencies.StorageBrowserComponent.FileSystemInfo;

#endregion

namespace ExecutionLogic.Process
{
    public class ProcessFilteredFile : IProcess
    {
        /// <summary>
        /// Values are read once here, so a later change on the source ProcessFile is not seen,
        /// though FileInformation refers to the same object.
        /// </summary>
        public ProcessFilteredFile(ProcessFile processFile)
        {
            Index = processFile.Index;
            FileName = processFile.FileName;
            RelativePath = processFile.RelativePath;
            FileInformation = processFile.FileInformation;
        }

        public long Index { get; }
        public string FileName { get; }
        public string RelativePath { get; }
        public IFileInformation FileInformation { get; }
    }
}
